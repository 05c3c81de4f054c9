/*
 * Shows a fixed-size borderless MetroFramework dialog with a title, one or two message lines and
 * an OK button that closes it. The constructor builds the controls and swaps in Helvetica fonts
 * when the UI culture is not Korean. It also paints the title over a snapshot of the form so it
 * blends with the background image. Callers then fill the text with either SetRtCodeErrorMessage,
 * which looks up localized text for a return code, or SetVal with explicit strings.
 */
using MFAUtils.Properties;
using MetroFramework;
using MetroFramework.Forms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MFAUtils
{
    public class MessageBoxForm : MetroForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label FormTitle;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button OkBtn;
        private System.Windows.Forms.Label InfoContx;
        private System.Windows.Forms.Label InfoContx1;

        /// <summary>
        /// InitializeComponent must run first because SyncLanguage and MakeBgTransparent use the
        /// labels it creates; a failure there is printed and rethrown.
        /// </summary>
        public MessageBoxForm()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
                throw;
            }
            SyncLanguage();
            OkBtn.FlatStyle = FlatStyle.Flat;
            OkBtn.FlatAppearance.BorderColor = Color.FromArgb(214, 214, 214);
            MakeBgTransparent(FormTitle);
        }
        /// <summary>
        /// Picks Korean resources when the culture name contains "KR" (e.g. "ko-KR"), otherwise
        /// English (e.g. "en-US"). Known codes get their own message; any other code gets
        /// ErrorDefault. Only one message line is shown.
        /// </summary>
        public void SetRtCodeErrorMessage(string rtCode)
        {
            CultureInfo langCode = System.Globalization.CultureInfo.CurrentUICulture;
            FormTitle.Text = langCode.ToString().Contains("KR") == true ? Resources.KR.ErrorFailed : Resources.EN.ErrorFailed;

            switch (rtCode)
            {
                case "2000":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2000 : Resources.CodeEN.Error2000;
                    break;
                case "2001":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2001 : Resources.CodeEN.Error2001;
                    break;
                case "2002":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2002 : Resources.CodeEN.Error2002;
                    break;
                case "2004":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2004 : Resources.CodeEN.Error2004;
                    break;
                case "2007":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2007 : Resources.CodeEN.Error2007;
                    break;
                case "2008":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2008 : Resources.CodeEN.Error2008;
                    break;
                case "2010":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2010 : Resources.CodeEN.Error2010;
                    break;
                case "2012":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2012 : Resources.CodeEN.Error2012;
                    break;
                case "2013":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2013 : Resources.CodeEN.Error2013;
                    break;
                case "2014":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2014 : Resources.CodeEN.Error2014;
                    break;
                case "2100":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2100 : Resources.CodeEN.Error2100;
                    break;
                case "2101":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2101 : Resources.CodeEN.Error2101;
                    break;
                case "2103":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error2103 : Resources.CodeEN.Error2103;
                    break;
                case "3201":
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.Error3201 : Resources.CodeEN.Error3201;
                    break;
                default:
                    InfoContx.Text = langCode.ToString().Contains("KR") == true ? Resources.CodeKR.ErrorDefault : Resources.CodeEN.ErrorDefault;
                    break;
            }
            // Substitutes the code into any "{%ecod}" placeholder, e.g. "2999" shows up in the
            // default message text.
            InfoContx.Text = InfoContx.Text.Replace("{%ecod}", rtCode);
            InfoContx1.Visible = false;
        }
        /// <summary>
        /// With exactly two strings, shows title and message and hides the second line. With any
        /// other count, shows the message in red and the third string on the second line. Fewer
        /// than three there throws ArgumentOutOfRangeException, and items past the third are
        /// ignored.
        /// </summary>
        public void SetVal(List<string> args)
        {
            if (args.Count == 2)
            {
                FormTitle.Text = args[0];
                InfoContx.Text = args[1];
                InfoContx1.Visible = false;
            }
            else
            {
                FormTitle.Text = args[0];
                InfoContx.Text = args[1];
                InfoContx.ForeColor = System.Drawing.Color.FromArgb(209, 50, 46);
                InfoContx1.Visible = true;
                InfoContx1.Text = args[2];
            }
        }
        /// <summary>
        /// For non-Korean cultures, replaces the designer fonts with Helvetica; Korean cultures
        /// keep the designer fonts.
        /// </summary>
        private void SyncLanguage()
        {
            if (System.Globalization.CultureInfo.CurrentUICulture.ToString().Contains("KR") != true)
            {
                FormTitle.Font = new System.Drawing.Font("Helvetica", 14f);
                InfoContx.Font = new System.Drawing.Font("Helvetica", 12f);
                InfoContx1.Font = new System.Drawing.Font("Helvetica", 12f);
            }
        }
        private void OkBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hides the control and repaints, then captures the whole form to a bitmap and crops the
        /// area under the control. The crop offset is the border, the gap between the window's and
        /// the client area's screen origin. E.g. a control at (28,11) with a 30 px title border is
        /// cropped at (28+borderWidth, 41). The crop becomes its background, with white text.
        /// </summary>
        private void MakeBgTransparent(Control C)
        {
            C.Visible = false;
            C.Refresh();
            Application.DoEvents();  // For the repaint of C to be executed.

            Rectangle rectangle = RectangleToScreen(this.ClientRectangle);
            int borderHeight = rectangle.Top - this.Top;
            int borderWidth = rectangle.Left - this.Left;

            Bitmap myBitmap = new Bitmap(this.Width, this.Height);

            this.DrawToBitmap(myBitmap, new Rectangle(0, 0, this.Width, this.Height));

            // The crop is cloned from a copy, and each intermediate bitmap is disposed once the
            // next one exists; only the final crop stays alive as the background image.
            Bitmap b = new Bitmap(myBitmap);
            myBitmap.Dispose();

            myBitmap = b.Clone(new Rectangle(C.Location.X + borderWidth, C.Location.Y + borderHeight, C.Width, C.Height),
                                b.PixelFormat);
            b.Dispose();

            C.BackgroundImage = myBitmap;
            C.ForeColor = Color.White;
            C.Visible = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds a 420x200 topmost dialog that cannot be moved, resized or closed from a control
        /// box, so the OK button, wired to OkBtn_Click, is the way out.
        /// </summary>
        private void InitializeComponent()
        {
            FormTitle = new Label();
            pictureBox1 = new PictureBox();
            OkBtn = new Button();
            InfoContx = new Label();
            InfoContx1 = new Label();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            FormTitle.AutoSize = true;
            FormTitle.Font = new Font("Arial", 20f, FontStyle.Bold);
            FormTitle.ForeColor=Color.White;
            FormTitle.Location = new Point(28, 11);
            FormTitle.Name = "FormTitle";
            FormTitle.Size = new Size(111, 32);
            FormTitle.TabIndex = 2;
            FormTitle.Text = "인증 실패";
            pictureBox1.Anchor=AnchorStyles.Left|AnchorStyles.Right;
            pictureBox1.Location = new Point(3,51);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size= new Size(414, 147);
            pictureBox1.TabIndex=3;
            pictureBox1.TabStop=false;
            OkBtn.BackColor = Color.FromArgb(247, 247, 247);
            OkBtn.FlatStyle = FlatStyle.Flat;
            OkBtn.Font = new Font("Noto Sans CJK KR Bold", 10f, FontStyle.Bold, GraphicsUnit.Point, 129);
            OkBtn.Location = new Point(136,138);
            OkBtn.Name = "OkBtn";
            OkBtn.Size = new Size(145, 35);
            OkBtn.TabIndex=0;
            OkBtn.Text = "OK";
            OkBtn.UseVisualStyleBackColor=false;
            OkBtn.Click += OkBtn_Click;
            InfoContx.AutoSize=true;
            InfoContx.Font = new Font("KoPubWorldDotum Light", 15f, FontStyle.Regular, GraphicsUnit.Pixel);
            InfoContx.Location = new Point(30, 75);
            InfoContx.MaximumSize=new Size(360, 75);
            InfoContx.Name = "InfoContx";
            InfoContx.Size = new Size(359, 75);
            InfoContx.TabIndex=4;
            InfoContx.Text = "로렘 입숨(lorem ipsum; 줄여서 립숨, lipsum)은 출판이나 그래픽 디자인 분야에서 폰트, 타이포그래피, 레이아웃 같은 그래픽 요소나 시각적 연출을 보여줄 때 사용하는 표준 채우기 텍스트로, 최종 결과물에 들어가는 실제적인 문장 내용이";
            InfoContx1.AutoSize = true;
            InfoContx1.FlatStyle = FlatStyle.Popup;
            InfoContx1.Font = new Font("KoPubWorldDotum Light", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
            InfoContx1.Location = new Point(31, 99);
            InfoContx1.MaximumSize=new Size(350, 75);
            InfoContx1.Name = "InfoContx1";
            InfoContx1.Size = new Size(144, 22);
            InfoContx1.TabIndex=5;
            InfoContx1.Text = "사용자 ID를 화긴 하세요";
            AutoScaleDimensions = new SizeF(96f, 96f);
            AutoScaleMode=AutoScaleMode.Dpi;
            BackImage = Properties.Resources.notif_bg;
            BackMaxSize=10000;
            ClientSize = new Size(420, 200);
            ControlBox = false;
            Controls.Add(InfoContx1);
            Controls.Add(InfoContx);
            Controls.Add(OkBtn);
            Controls.Add(FormTitle);
            Controls.Add(pictureBox1);
            MaximizeBox = false;
            MinimizeBox = false;
            Movable = false;
            Name = "MessageBoxForm";
            Resizable = false;
            ShadowType=MetroFormShadowType.DropShadow;
            Style = MetroColorStyle.White;
            TopMost = true;
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
