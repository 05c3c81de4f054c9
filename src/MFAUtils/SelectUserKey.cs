/*
 * Lets the user pick one of the listed user keys and authenticate with it. The constructor fills
 * the list from the local server's reply and selects the first key. Login runs the authentication
 * on a worker thread and, before closing, shows an error box for an exception, an error code or a
 * timeout. Cancel passes the selected key to DelDirectUserKey and closes. After an authentication
 * starts, every path ends with the form closed, so the disabled Login button is never enabled
 * again.
 */
using MFAUtils.Resources;
using MetroFramework.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MFAUtils
{
    // The choice among the Guardian IDs of the account that logs on (the local server's /getNUsers), and the authentication with it.
    public partial class SelectUserKey : MetroForm
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private GServer server = GServer.GetInstance();
        /// <summary>
        /// The comparison is case-sensitive: ko-KR matches, but a name with a lowercase kr would
        /// not.
        /// </summary>
        private bool korean = CultureInfo.CurrentUICulture.ToString().Contains("KR");

        public SelectUserKey()
        {
            InitializeComponent();
            FormTitle.Text = korean ? KR.SelectTitle : EN.SelectTitle;
            LoginBtn.Text = korean ? KR.BtnLogin : EN.BtnLogin;
            CancelBtn.Text = korean ? KR.BtnClose : EN.BtnClose;

            // A reply without a userKey array gives an empty list; then nothing is selected and
            // Login returns at once.
            foreach (JToken userKey in server.GetNUserKeys()["userKey"] ?? new JArray())
            {
                UserKeyList.Items.Add(userKey.ToString());
            }
            if (UserKeyList.Items.Count > 0)
            {
                UserKeyList.SelectedIndex = 0;
            }
        }

        private async void LoginBtn_Click(object sender, EventArgs e)
        {
            string userKey = UserKeyList.SelectedItem?.ToString();
            if (userKey == null)
            {
                return;
            }
            // Disabled so a second click cannot start another authentication while this one runs.
            LoginBtn.Enabled = false;
            JObject result;
            try
            {
                // Task.Run keeps the UI thread free during the blocking call; await resumes on the
                // UI thread, where the form can be checked and closed.
                result = await Task.Run(() => server.AuthUsingGuardianID(userKey));
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                // Cancel may already have closed the form; then no box is shown.
                if (!IsDisposed)
                {
                    MessageBoxForm box = new MessageBoxForm();
                    box.SetVal(new List<string> { korean ? KR.ErrorFailed : EN.ErrorFailed, korean ? KR.ErrorNoInternet : EN.ErrorNoInternet, korean ? KR.ErrorNoInternet1 : EN.ErrorNoInternet1 });
                    // TopMost is dropped so this topmost form does not cover the message box.
                    TopMost = false;
                    box.ShowDialog();
                    this.Close();
                }
                return;
            }
            // Cancel may have closed the form while the call ran, and the result is then dropped.
            if (IsDisposed)
            {
                return; // canceled
            }

            // Success means rtCode "0" as text, so a JSON number 0 also passes, and a missing
            // rtCode counts as failure. For example, {"status":"TIMEOUT"} shows the timeout
            // message, and {"rtCode":"3"} goes to SetRtCodeErrorMessage.
            if (result["rtCode"]?.ToString() != "0")
            {
                MessageBoxForm frm = new MessageBoxForm();
                if (result.ContainsKey("rtCode"))
                {
                    frm.SetRtCodeErrorMessage(result["rtCode"].ToString());
                }
                else
                {
                    string msg = result["status"]?.ToString() == "TIMEOUT" ? (korean ? KR.ErrorTimeout : EN.ErrorTimeout) : (korean ? KR.DefaultFailed : EN.DefaultFailed);
                    frm.SetVal(new List<string> { korean ? KR.ErrorFailed : EN.ErrorFailed, msg });
                }
                TopMost = false;
                frm.ShowDialog();
            }
            this.Close();
        }

        private void CancelBtn_Click(object sender, EventArgs e)
        {
            if (UserKeyList.SelectedItem != null)
            {
                // With nothing selected, the form only closes.
                server.DelDirectUserKey(UserKeyList.SelectedItem.ToString());
            }
            this.Close();
        }
    }
}
