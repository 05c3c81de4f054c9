namespace MFAUtils
{
    partial class QRCodeForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.QRCodeBoxOuter = new System.Windows.Forms.PictureBox();
            this.CancelQR = new System.Windows.Forms.Button();
            this.FormTitle = new System.Windows.Forms.Label();
            this.TimeoutLabel = new System.Windows.Forms.Label();
            this.ClockImg = new System.Windows.Forms.PictureBox();
            this.QuitBtn = new MFAUtils.CircleBtn();
            ((System.ComponentModel.ISupportInitialize)(this.QRCodeBoxOuter)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ClockImg)).BeginInit();
            this.SuspendLayout();
            // 
            // QRCodeBoxOuter
            // 
            this.QRCodeBoxOuter.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.QRCodeBoxOuter.Location = new System.Drawing.Point(73, 89);
            this.QRCodeBoxOuter.Margin = new System.Windows.Forms.Padding(0);
            this.QRCodeBoxOuter.Name = "QRCodeBoxOuter";
            this.QRCodeBoxOuter.Size = new System.Drawing.Size(200, 200);
            this.QRCodeBoxOuter.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.QRCodeBoxOuter.TabIndex = 1;
            this.QRCodeBoxOuter.TabStop = false;
            // 
            // CancelQR
            // 
            this.CancelQR.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.CancelQR.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(2)))), ((int)(((byte)(86)))), ((int)(((byte)(208)))));
            this.CancelQR.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.CancelQR.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.CancelQR.ForeColor = System.Drawing.Color.White;
            this.CancelQR.Location = new System.Drawing.Point(100, 363);
            this.CancelQR.Name = "CancelQR";
            this.CancelQR.Size = new System.Drawing.Size(145, 35);
            this.CancelQR.TabIndex = 5;
            this.CancelQR.Text = "Cancel";
            this.CancelQR.UseVisualStyleBackColor = false;
            this.CancelQR.Click += new System.EventHandler(this.CancelQR_Click);
            // 
            // FormTitle
            // 
            this.FormTitle.AutoSize = true;
            this.FormTitle.Font = new System.Drawing.Font("Arial", 14F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormTitle.ForeColor = System.Drawing.Color.White;
            this.FormTitle.Location = new System.Drawing.Point(34, 35);
            this.FormTitle.MaximumSize = new System.Drawing.Size(166, 29);
            this.FormTitle.Name = "FormTitle";
            this.FormTitle.Size = new System.Drawing.Size(143, 22);
            this.FormTitle.TabIndex = 7;
            this.FormTitle.Text = "QR Code Login";
            // 
            // TimeoutLabel
            // 
            this.TimeoutLabel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.TimeoutLabel.AutoSize = true;
            this.TimeoutLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.TimeoutLabel.ForeColor = System.Drawing.Color.White;
            this.TimeoutLabel.Location = new System.Drawing.Point(125, 316);
            this.TimeoutLabel.MaximumSize = new System.Drawing.Size(166, 29);
            this.TimeoutLabel.Name = "TimeoutLabel";
            this.TimeoutLabel.Size = new System.Drawing.Size(117, 18);
            this.TimeoutLabel.TabIndex = 8;
            this.TimeoutLabel.Text = "QR Code Login";
            this.TimeoutLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.TimeoutLabel.Visible = false;
            // 
            // ClockImg
            // 
            this.ClockImg.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.ClockImg.BackColor = System.Drawing.Color.Transparent;
            this.ClockImg.Image = global::MFAUtils.Properties.Resources.clock;
            this.ClockImg.Location = new System.Drawing.Point(99, 314);
            this.ClockImg.Name = "ClockImg";
            this.ClockImg.Size = new System.Drawing.Size(20, 20);
            this.ClockImg.TabIndex = 10;
            this.ClockImg.TabStop = false;
            // 
            // QuitBtn
            // 
            this.QuitBtn.BackColor = System.Drawing.Color.Transparent;
            this.QuitBtn.BackgroundImage = global::MFAUtils.Properties.Resources.btn_bg;
            this.QuitBtn.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.QuitBtn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.QuitBtn.ForeColor = System.Drawing.Color.Black;
            this.QuitBtn.Location = new System.Drawing.Point(290, 20);
            this.QuitBtn.Name = "QuitBtn";
            this.QuitBtn.Size = new System.Drawing.Size(36, 36);
            this.QuitBtn.TabIndex = 9;
            this.QuitBtn.UseVisualStyleBackColor = false;
            this.QuitBtn.Click += new System.EventHandler(this.QuitBtn_Click);
            // 
            // QRCodeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.BackImage = global::MFAUtils.Properties.Resources.main_bg;
            this.BackMaxSize = 500;
            this.ClientSize = new System.Drawing.Size(345, 445);
            this.ControlBox = false;
            this.Controls.Add(this.ClockImg);
            this.Controls.Add(this.QuitBtn);
            this.Controls.Add(this.TimeoutLabel);
            this.Controls.Add(this.FormTitle);
            this.Controls.Add(this.CancelQR);
            this.Controls.Add(this.QRCodeBoxOuter);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Movable = false;
            this.Name = "QRCodeForm";
            this.Resizable = false;
            this.ShadowType = MetroFramework.Forms.MetroFormShadowType.None;
            this.Style = MetroFramework.MetroColorStyle.White;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form_Closing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form_Closed);
            ((System.ComponentModel.ISupportInitialize)(this.QRCodeBoxOuter)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ClockImg)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.PictureBox QRCodeBoxOuter;
        private System.Windows.Forms.Button CancelQR;
        private System.Windows.Forms.Label FormTitle;
        private System.Windows.Forms.Label TimeoutLabel;
        private CircleBtn QuitBtn;
        private System.Windows.Forms.PictureBox ClockImg;
    }
}
