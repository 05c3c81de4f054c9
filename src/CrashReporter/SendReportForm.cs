/*
 * Modal form shown after a report is sent. On Load it starts a one-second timer that fills a
 * progress bar one step per tick; when the bar is full it hides the progress controls and shows
 * the thank-you text and the exit button. The constructor flag chooses between the upload and
 * no-connection progress texts, and the culture chooses Korean or English resources.
 */
using System;
using System.Resources;
using System.Windows.Forms;
using Microsoft.AppCenter.Crashes;
using System.Globalization;

using Newtonsoft.Json.Linq;

using CrashReporter.Resources.Localization;
using MetroFramework.Forms;

namespace CrashReporter
{
    public partial class SendReportForm : MetroForm
    {
        /// <summary>
        /// Ticks one to five fill the bar; the sixth tick switches to the thank-you view.
        /// </summary>
        private int progressMaxVal = 5;
        public SendReportForm(bool withInternet)
        {
            InitializeComponent();

            SyncLanguage(withInternet);

            // Deferred to Load so the timer starts only once the form is being shown.
            Load += StartLoading;
        }

        private void SyncLanguage(bool withInternet)
        {
            CultureInfo cInfo = CultureInfo.CurrentUICulture;

            Text = cInfo.Name.ToUpper().Contains("KR") ? UploadKR.Title : UploadEN.Title;

            //Crash Report Sent
            labelThanks.Text = cInfo.Name.ToUpper().Contains("KR") ? UploadKR.ThankYouLabel : UploadEN.ThankYouLabel;
            btnExit.Text = cInfo.Name.ToUpper().Contains("KR") ? UploadKR.BtnExit : UploadEN.BtnExit;

            //Progress Default
            if (withInternet)
            {
                labelProgress.Text = cInfo.Name.ToUpper().Contains("KR") ? UploadKR.UploadLabel : UploadEN.UploadLabel;
            }
            else
            {
                labelProgress.Text = cInfo.Name.ToUpper().Contains("KR") ? UploadKR.UploadLabelNoInternet : UploadEN.UploadLabelNoInternet;
            }



        }

        private void StartLoading(object sender, EventArgs e)
        {
                       
            timer1.Enabled = true;
            timer1.Start();
            timer1.Interval = 1000;
            // Set before the first tick, so the bar's step count matches progressMaxVal.
            uploadProgressBar.Maximum = progressMaxVal;

            timer1.Tick += new System.EventHandler(Timer1_Tick);
            
        }

        
        private void Timer1_Tick(object sender, EventArgs e)
        {

            // Checks for equality, so the bar never increments past progressMaxVal.
            if(uploadProgressBar.Value != progressMaxVal)
            {
                uploadProgressBar.Value += 1;
                return;
            }

            
            timer1.Stop();
            uploadProgressBar.Visible = false;
            labelProgress.Visible = false;
            labelThanks.Visible = true;
            btnExit.Visible = true;
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }
        
        

        
    }
}
