/*
 * Dialog that lets the user send a crash report for the component named on the command line. The
 * constructor maps that name to a WindowsLogonComponent, except for "STARTUP", which minimizes the
 * form and closes it on a timer. Ticking the consent box enables sending; the send handler sets
 * the App Center country, passes the form's text to ExternalUtils.SendData, blocks on
 * SendReportForm and then closes. Label texts come from Korean or English resources, depending on
 * the UI culture.
 */
using CrashReporter.Resources.Localization;
using MetroFramework.Forms;
using Microsoft.AppCenter.Crashes;
using System;
using System.Globalization;
using System.Windows.Forms;


namespace CrashReporter
{
    public partial class MainForm : MetroForm
    {
        /// <summary>
        /// Passed to SendData as withConsent.
        /// </summary>
        private bool isConsent = false;

        /// <summary>
        /// Not assigned in the STARTUP case, so it keeps the field default there.
        /// </summary>
        private WindowsLogonComponent wlc;

        /// <summary>
        /// With 1000 ms ticks, five ticks raise currTimer from 0 to 5 and the sixth closes the
        /// form, so a minimized startup form lives about six seconds.
        /// </summary>
        private int maxTimer = 5;

        private int currTimer = 0;

        public MainForm(string whoIsBroken)
        {
            InitializeComponent();

            SyncLanguage(whoIsBroken);

            // Matching ignores case; any other name maps to None.
            switch (whoIsBroken.ToUpper())
            {
                case "PROVIDER": wlc = WindowsLogonComponent.Provider;
                    break;
                case "MANAGER" : wlc = WindowsLogonComponent.Manager;
                    break;
                case "UPDATER": wlc = WindowsLogonComponent.Updater;
                    break;
                case "UPDATECHECKER": wlc = WindowsLogonComponent.UpdateChecker;
                    break;
                case "MFAUTILS": wlc = WindowsLogonComponent.MFAUtils;
                    break;
                case "LOCALSERVER": wlc = WindowsLogonComponent.LocalServer;
                    break;
                case "STARTUP":
                    {
                        WindowState = FormWindowState.Minimized;
                        // The timer is started from Load so the countdown begins only once the
                        // form is loading.
                        Load += StartLoading;
                        break;
                    }
                default: wlc = WindowsLogonComponent.None;
                    break;
            }
        }

        private void StartLoading(object sender, EventArgs e)
        {

            timer1.Enabled = true;
            timer1.Start();
            timer1.Interval = 1000;

            // Subscribed only here, so the timer has no effect for other components.
            timer1.Tick += new System.EventHandler(Timer1_Tick);

        }


        private void Timer1_Tick(object sender, EventArgs e)
        {

            if (currTimer != maxTimer)
            {
                currTimer++;
                return;
            }


            timer1.Stop();
            Close();
        }



        private void SyncLanguage(string whoIsBroken)
        {
            CultureInfo cInfo = CultureInfo.CurrentUICulture;

            // Korean is chosen when the culture name contains KR after upper-casing, as "ko-KR"
            // does; "en-US" falls back to English.
            Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.Title : MainEN.Title;
            Text = Text + " - " + whoIsBroken;

            labelEmail.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.Email : MainEN.Email;
            labelDescription.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.Description : MainEN.Description;
            consentRTBox.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.ConsentContent : MainEN.ConsentContent;
            agreeSendChkBox.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.ConsentCheck : MainEN.ConsentCheck;
            btnSend.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.BtnSendLog : MainEN.BtnSendLog ;
            btnExit.Text = cInfo.Name.ToUpper().Contains("KR") ? MainKR.BtnExit : MainEN.BtnExit;
        }

        private void ChangeConsentStatus(object sender, EventArgs e)
        {
            // The send button tracks the tick, so BtnSend_Click can run only while the box is
            // ticked.
            btnSend.Enabled = agreeSendChkBox.Checked;
            isConsent = true;
        }

        private void BtnSend_Click(object sender, EventArgs e)
        {
            // The same result later selects the text SendReportForm shows.
            var hasConnection = ExternalUtils.TestInternet();
                                  
            if(hasConnection)
            {
                var _publicIPAddr = ExternalUtils.GetCurrentPublicIPAddr();
                var _countryCode = ExternalUtils.GetCurrentCountryCode(_publicIPAddr);
                Microsoft.AppCenter.AppCenter.SetCountryCode(_countryCode);
            }
            else
            {
                // Without a connection, the machine's configured region name is used as the
                // country instead.
                Microsoft.AppCenter.AppCenter.SetCountryCode(System.Globalization.RegionInfo.CurrentRegion.Name);
            }

            ExternalUtils.SendData(this.isConsent, wlc, EmailTextBox.Text, userDescriptionRTBox.Text);

            // ShowDialog blocks until the progress form closes, and only then does this form
            // close.
            SendReportForm loader = new SendReportForm(hasConnection);
            loader.ShowDialog();

            this.Close();
        }


        private void BtnExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void BtnCrash_Click(object sender, EventArgs e)
        {
            // Reached only through BtnCrash, which is created invisible.
            ExternalUtils.GenerateCrash();
        }

        
    }
}
