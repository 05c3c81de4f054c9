/*
 * Displays a QR login window: encodes text into a QR bitmap with an SVG logo drawn at its centre.
 * In PROVIDER mode it first obtains a QR id and URL from GServer. It then runs a countdown label
 * on a background task while a blocking authentication call runs on another. Finally it closes, or
 * shows a localized error through a reused MessageBoxForm dialog. KR or EN resource strings are
 * chosen once from the UI culture. The flags alreadyPerformDelete and mustPerformDelete are read
 * by the cancel, quit and closing handlers to decide whether to ask the server to delete qrId.
 */
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MFAUtils.Properties;
using MetroFramework.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MFAUtils.Resources;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZXing;
using Svg;
using System.Globalization;

namespace MFAUtils
{
    public partial class QRCodeForm : MetroForm
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private GServer server = GServer.GetInstance();
        /// <summary>
        /// A single dialog instance is created on the form's own thread and reused for every error
        /// message.
        /// </summary>
        private MessageBoxForm frm = new MessageBoxForm();
        private delegate void SafeDelegateFormWithParam(List<string> args);
        string qrId;
        /// <summary>
        /// Written by DoQRAuth on a worker thread and read after the await to build error text.
        /// </summary>
        JObject authResData;
        string languageSelected;
        /// <summary>
        /// The marshalled countdown shows 59 down to 0, one step per second.
        /// </summary>
        private readonly int qrCodeTimeOutInS = 59;
        private bool alreadyPerformDelete;
        private bool mustPerformDelete;
        /// <summary>
        /// Created only on the PROVIDER path; it stays null otherwise, which is why CancelQR_Click
        /// uses ?..
        /// </summary>
        CancellationTokenSource countDownCts;


        public QRCodeForm(string[] args)
        {
            InitializeComponent();
            // Sets languageSelected, which every later text choice compares against.
            DetectAndSetLang();
            MakeBgTransparent(FormTitle);
            MakeBgTransparent(TimeoutLabel);

            CancelQR.FlatStyle = FlatStyle.Flat;
            CancelQR.FlatAppearance.BorderSize = 0;

            alreadyPerformDelete = false;
            mustPerformDelete = true;

            this.Activate();
            this.Focus();

            if (args.Length > 0)
            {
                if(args[0].ToUpper() == "PROVIDER")
                {

                    // The returned task is not awaited. Everything up to the first incomplete
                    // await runs inside the constructor, before the form is shown: the internet
                    // check, QRRequestCode, drawing the QR code and starting the countdown.
                    StartAuthProviderAsync();
                }
                else
                {

                    CreateQRCode(args[0]);
                }
            }
            else
            {

                CreateQRCode("");
            }            
        }

        private void DetectAndSetLang ()
        {
            // Matches the culture name as a substring, so "ko-KR" selects Korean; every other
            // culture falls back to English.
            if (CultureInfo.CurrentUICulture.ToString().Contains("KR"))
            {
                languageSelected = "KOREAN";
                FormTitle.Text = KR.FormTitle;
                CancelQR.Text = KR.BtnClose;
            }
            else
            {
                languageSelected = "ENGLISH";
                FormTitle.Text = EN.FormTitle;
                CancelQR.Text = EN.BtnClose;
            }
        }

        private async Task StartAuthProviderAsync() {
            try
            {
                if (!server.CheckInternet())
                {
                    // Routed to this method's catch, which shows the no-internet messages.
                    throw new NullReferenceException("No internet connection");
                }
                // The response must contain data.qrUrl and data.qrId; a missing field throws and
                // also lands in the catch.
                JObject resData = server.QRRequestCode();
                string qrData = resData["data"]["qrUrl"].ToString();

                CreateQRCode(qrData);

                qrId = resData["data"]["qrId"].ToString();

                countDownCts = new CancellationTokenSource();

                // Fire-and-forget. Cancelling makes ThrowIfCancellationRequested throw inside that
                // task, and nothing here observes the result.
                _ = Task.Run(async () =>
                                await CountDownRoutine(countDownCts.Token), countDownCts.Token);

                // QRAuthStomp blocks a pool thread until the server answers. Its rtCode decides
                // the outcome.
                int resCode = await Task.Run(() => DoQRAuth(resData["data"]["qrId"].ToString()));
                countDownCts.Cancel();

                if (resCode == 0)
                {
                    // On success, clearing mustPerformDelete makes the closing handlers skip
                    // DelDirectQR.
                    mustPerformDelete = false;
                    this.Close();
                }
                else
                {
                    string msg, title;
                    // Code 261 is reported with the timeout message.
                    if(resCode == 261)
                    {
                        if(languageSelected == "KOREAN")
                        {
                            msg = KR.ErrorTimeout;
                            title = KR.ErrorFailed;
                        }
                        else
                        {
                            msg = EN.ErrorTimeout;
                            title = EN.ErrorFailed;
                        }
                        countDownCts.Cancel();
                        // TopMost is cleared before the dialog, since the designer makes this form
                        // topmost.
                        TopMost = false;
                        List<string> responseString = new List<string>();
                        responseString.Add(title);
                        responseString.Add(msg);

                        // ShowDialog blocks until the user dismisses the dialog; only then does
                        // the form close.
                        TriggerForm(responseString);
                        this.Close();
                        return;

                    }



                    // For any other nonzero code, an empty response gives the generic message.
                    // Otherwise rtCode replaces {%ecod}, so rtCode 5 puts "5" into the text.
                    if (!authResData.HasValues)
                    {
                        if(languageSelected == "KOREAN")
                        {
                            msg = KR.DefaultFailed;
                            title = KR.ErrorFailed;
                        }
                        else
                        {
                            msg = EN.DefaultFailed;
                            title = EN.ErrorFailed;
                        }
                    }
                    else
                    {
                        if (languageSelected == "KOREAN")
                        {
                            msg = KR.DefaultFailedWithMessage;
                            msg = msg.Replace("{%ecod}", authResData["rtCode"].ToString());
                            title = KR.ErrorFailed;
                        }
                        else
                        {
                            msg = EN.DefaultFailedWithMessage;
                            msg = msg.Replace("{%ecod}", authResData["rtCode"].ToString());
                            title = EN.ErrorFailed;
                        }
                    }
                    countDownCts.Cancel();
                    TopMost = false;
                    List<string> responseStringClose = new List<string>();
                    responseStringClose.Add(title);
                    responseStringClose.Add(msg);

                    TriggerForm(responseStringClose);
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                log.Error(ex.Message);
                log.Error(ex.StackTrace);

                // Any exception here, not only a missing connection, shows the pair of no-internet
                // messages.
                string title, msg, msg1;
                if (languageSelected == "KOREAN")
                {
                    msg = KR.ErrorNoInternet;
                    msg1 = KR.ErrorNoInternet1;
                    title = KR.ErrorFailed;
                }
                else
                {
                    msg = EN.ErrorNoInternet;
                    msg1 = EN.ErrorNoInternet1;
                    title = EN.ErrorFailed;
                }
                TopMost = false;
                List<string> responseString = new List<string>();
                responseString.Add(title);
                responseString.Add(msg);
                responseString.Add(msg1);
                TriggerForm(responseString);
                // Marks deletion as done so the closing handlers skip DelDirectQR. The rethrow
                // then faults the task returned by this method.
                alreadyPerformDelete = true;
                this.Close();
                throw;
            }
        }

        /// <summary>
        /// frm was created on this form's thread, so when called off that thread it re-invokes
        /// itself through frm.Invoke. On the UI thread it passes [title, msg] or [title, msg, msg1]
        /// to SetVal and shows the dialog modally.
        /// </summary>
        private void TriggerForm(List<string> args)
        {
            if (this.InvokeRequired)
            {
                SafeDelegateFormWithParam d = new SafeDelegateFormWithParam(TriggerForm);
                frm.Invoke(d, new object[] {args});
            }
            else
            {
                frm.SetVal(args);
                frm.ShowDialog();
            }
        }

        private async Task CountDownRoutine(CancellationToken ct)
        {
            // Reached from Task.Run, so InvokeRequired is true and each label update is marshalled
            // to the UI thread.
            if (TimeoutLabel.InvokeRequired)
            {
                for (int i = qrCodeTimeOutInS; i >= 0; i--)
                {
                    if (languageSelected == "KOREAN")
                    {
                        string message = KR.TimeoutSec;
                        // The resource template's {%time} gets the remaining seconds; i = 59 puts
                        // "59" into the text.
                        string second = message.Replace("{%time}", i.ToString());
                        second = second.Trim();

                        TimeoutLabel.Invoke(new Action(() => TimeoutLabel.Text = second));
                    } else
                    {
                        string message = EN.TimeoutSec;
                        string second = message.Replace("{%time}", i.ToString());
                        second = second.Trim();

                        TimeoutLabel.Invoke(new Action(() => TimeoutLabel.Text = second));
                    }
                    // Cancellation is checked after each update and before the one-second wait, so
                    // the loop stops at most about one second after Cancel.
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(1000);
                }
            }
            else
            {
                // The direct path uses inline strings and stops at 1 instead of 0.
                for (int i = qrCodeTimeOutInS; i > 0; i--)
                {
                    if(languageSelected == "KOREAN")
                    {
                        string message = $"{i} 초 남았습니다.";
                        message = message.Trim();

                        TimeoutLabel.Text = message;
                    } else
                    {
                        string message = $"{i} S remaining.";
                        message = message.Trim();

                        TimeoutLabel.Text = message;
                    }
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(1000);
                }
            }
        }

        private void CreateQRCode(string input_value)
        {
            string input = "";
            // An empty input encodes a fixed default URL.
            if (input_value == "")
            {
                input = "https://www.google.com";
            }
            else
            {
                input = input_value;
            }
            
            var writer = new BarcodeWriter();
            // The bitmap matches the PictureBox, 200×200 from the designer, so StretchImage does
            // not rescale it.
            var options = new ZXing.Common.EncodingOptions
            {
                Width = QRCodeBoxOuter.Width,
                Height = QRCodeBoxOuter.Height
            };
            // Level H is the highest QR error-correction level, which lets readers recover modules
            // hidden under the centred logo.
            options.Hints.Add(ZXing.EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.H);
            writer.Renderer = new ZXing.Rendering.BitmapRenderer();
            writer.Options = options;
            writer.Format = ZXing.BarcodeFormat.QR_CODE;

            var qrCode = writer.Write(input);
            // The logo is read from qr_logo_1.svg in the startup folder; a missing file throws.
            SvgDocument svgDocument = SvgDocument.Open(Application.StartupPath + "/"+"qr_logo_1.svg");
            Bitmap bitmap = new Bitmap(svgDocument.Draw());
            Graphics g = Graphics.FromImage(qrCode);
            // Centres the logo: a 200-pixel code with a 40-pixel logo puts it at (80, 80).
            g.DrawImage(bitmap, new Point((qrCode.Width - bitmap.Width) / 2, (qrCode.Height - bitmap.Height) / 2));

            QRCodeBoxOuter.Image = new Bitmap(qrCode); // an opaque copy: Mono shows the renderer's 24-bit bitmap as transparent
            // All three objects are released only after the copy is assigned, since the PictureBox
            // keeps the copy.
            g.Dispose();
            bitmap.Dispose();
            qrCode.Dispose();
        }

        private void CancelQR_Click(object sender, EventArgs e)
        {
            // Setting alreadyPerformDelete makes the closing handlers skip a second DelDirectQR.
            // The form closes whatever rcod the server returns.
            JObject resData = server.DelDirectQR(qrId);
            countDownCts?.Cancel();
            alreadyPerformDelete = true;
            if (resData.Value<int>("rcod") == 0) 
            {
                this.Close();
            }
            else
            {
                countDownCts?.Cancel();
                this.Close();
            }
        }

        private int DoQRAuth(string qrId)
        {
            // The whole response is kept so the error branch can test HasValues and read rtCode.
            authResData = server.QRAuthStomp(qrId);
            return authResData.Value<int>("rtCode");
        }

        private void Form_Closing(object sender, FormClosingEventArgs e)
        {
            // Form_Closing and Form_Closed share this test. Whichever runs first makes the call
            // and sets the flag, so the other skips it.
            if (alreadyPerformDelete == false && mustPerformDelete == true)
            {
                server.DelDirectQR(qrId);
                alreadyPerformDelete = true;
            }
        }

        private void Form_Closed(object sender, FormClosedEventArgs e)
        {
            if (alreadyPerformDelete == false && mustPerformDelete == true)
            {
                server.DelDirectQR(qrId);
                alreadyPerformDelete = true;
            }
        }

        private void QuitBtn_Click(object sender, EventArgs e)
        {
            // Uses the same condition as the closing handlers, then closes.
            if (alreadyPerformDelete == false && mustPerformDelete == true)
            {
                server.DelDirectQR(qrId);
            }
            this.Close();
        }

        /// <summary>
        /// Fakes a transparent background. The control is hidden and the form is repainted
        /// (DoEvents pumps the paint) and captured whole into a bitmap. The area behind the control
        /// is then cropped out and set as its BackgroundImage.
        /// </summary>
        private void MakeBgTransparent(Control C)
        {
            C.Visible = false;
            C.Refresh();
            Application.DoEvents();
            Rectangle r = RectangleToScreen(this.ClientRectangle);
            // The border offsets turn the control's client coordinates into window-bitmap
            // coordinates. With a 30-pixel top border, FormTitle at (34, 35) is cropped from (34,
            // 65).
            int borderHeight = r.Top - this.Top;
            int borderWidth = r.Left - this.Left;

            var b = new Bitmap(Width, Height);
            DrawToBitmap(b, new Rectangle(0, 0, Width, Height));


            var b2 = new Bitmap(b);
            var b3 = b2.Clone(new Rectangle(C.Location.X + borderWidth, C.Location.Y + borderHeight, C.Width, C.Height),
                              b2.PixelFormat);
            // Only the crop b3 is kept, owned by the control as its background.
            b.Dispose();
            b2.Dispose();
            C.BackgroundImage = b3;
            C.ForeColor = Color.White;
            C.Visible = true;
        }
    }
}
