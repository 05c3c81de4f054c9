/*
 * Runs as a hidden tray form that polls on background tasks and reports through balloon tips on
 * the tray icon. The constructor binds the shared GServer instance and picks the language from the
 * UI culture. It then either shows an "update complete" notice and starts the loops ten seconds
 * later, or checks for an update once and starts the loops at once. Each loop has its own
 * CancellationTokenSource, and the snooze menu items change checkTimeGap and restart every loop
 * through RestartAllCToken. The openGuardianManager flag is written by the loops and read on
 * balloon clicks to choose between launching the manager and the updater.
 */
using MetroFramework;
using MetroFramework.Forms;
using NetMQ;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace GuardianUpdateChecker
{
    public partial class FormMain : MetroForm
    {
        #region Objects

        public bool thereIsAnUpdate = false;

        /// <summary>
        /// Delay in milliseconds between passes of the update, health, password and crash-reporter
        /// loops; 600000 is ten minutes. The snooze handlers overwrite it, and it only takes effect
        /// once RestartAllCToken restarts the loops.
        /// </summary>
        public int checkTimeGap = 600000;

        public Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds "KOREAN" or "ENGLISH" after SyncLanguage runs; every notification compares it
        /// against "KOREAN" and falls back to the English resources otherwise.
        /// </summary>
        private string languageSelected;

        /// <summary>
        /// One source per background loop, replaced each time that loop's starter runs, so a cancel
        /// only reaches the most recently started loop.
        /// </summary>
        private CancellationTokenSource ctsUpdate;
        private CancellationTokenSource ctsHealth;
        private CancellationTokenSource ctsPwd;
        private CancellationTokenSource ctsPwdResp;
        /// <summary>
        /// Covers the delayed update popup scheduled by SetWaitingTimeForThePopUp rather than a
        /// repeating loop.
        /// </summary>
        private CancellationTokenSource ctsShow;
        private CancellationTokenSource ctsCrashReport;

        /// <summary>
        /// Set to true by the password loops, and cleared by the health loop or by a click that
        /// launches the manager. These writes come from pool threads, while BalloonClicked reads
        /// the flag on the UI thread.
        /// </summary>
        private bool openGuardianManager = false;
        /// <summary>
        /// While true, the loop starters return without starting anything and balloon clicks launch
        /// nothing.
        /// </summary>
        private bool justShowingUpdate = false;

        private GServer server = GServer.GetInstance();

        #endregion

        #region Constructors

        /// <summary>
        /// Passing "updatecomplete" as the first argument, in any letter case, selects the
        /// update-complete path instead of the normal start.
        /// </summary>
        public FormMain(string[] args)
        {
            InitializeComponent();
            
            // Get the current system culture info.
            System.Globalization.CultureInfo currentCulture = System.Globalization.CultureInfo.CurrentUICulture;

            log.Debug("Update Checker Is Running");

            // Bound before any loop starts, since the password loops read notices from this
            // server.
            server.Bind();
            // Must run before any notification so languageSelected is set; a culture name such as
            // "ko-KR" contains "KR" and selects Korean, while "en-US" selects English.
            this.SyncLanguage(currentCulture.Name);

            // The length check comes first so an empty argument list never indexes args[0].
            if (args.Length != 0 && args[0].ToLower() == "updatecomplete")
            {
                this.justShowingUpdate = true;
                this.PushUpdateCompleteNotification();
            }
            else
            {
                // This first check runs synchronously on the UI thread and shows the balloon
                // immediately. Later checks from the loop instead defer the popup to an hour
                // boundary.
                if (this.NeedUpdate()) { ShowUpdateNotification(); }
                StartAllAsync();
            }

            this.ShowInTaskbar = false;
        }

        #endregion

        #region Notification

        private void PushUpdateCompleteNotification()
        {
            if (this.languageSelected == "KOREAN")
            {
                string msg = Resources.KR.NotificationUpdateComplete;
                msg = msg.Replace("{%version}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                this.notifyIcon_updater.ShowBalloonTip(600, Resources.KR.NotificationTitle, msg, ToolTipIcon.Info);
            }
            else
            {
                string msg = Resources.EN.NotificationUpdateComplete;
                msg = msg.Replace("{%version}", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                this.notifyIcon_updater.ShowBalloonTip(600, Resources.EN.NotificationTitle, msg, ToolTipIcon.Info);
            }

            TurnOffJustShowingUpdate();
        }

        /// <summary>
        /// Task.Run unwraps the inner Task&lt;bool&gt;, so this await lasts for the whole
        /// ten-second delay. StartAllAsync therefore runs only after justShowingUpdate has been
        /// cleared.
        /// </summary>
        private async void TurnOffJustShowingUpdate()
        {
            await Task.Run(() => { return TurnOffJustShowingUpdateRoutine(); });
            StartAllAsync();
        }

        private async Task<bool> TurnOffJustShowingUpdateRoutine()
        {
            await Task.Delay(10000);
            this.justShowingUpdate = false;
            return true;
        }

        /// <summary>
        /// Any string whose upper-case form contains "KR" anywhere selects Korean; everything else,
        /// including an empty string, selects English. The menu texts are rewritten to match.
        /// </summary>
        public void SyncLanguage(string lang)
        {
            if (lang.ToUpper().Contains("KR"))
            {
                this.languageSelected = "KOREAN";
                goToGuardianUpdaterToolStripMenuItem.Text = Resources.KR.GotoGuardianUpdater;
                goToGuardianManagerToolStripMenuItem.Text = Resources.KR.GotoGuardianManager;
                exitToolStripMenuItem.Text = Resources.KR.Exit;
                snoozeToolStripMenuItem.Text = Resources.KR.Snooze;
                thirtySecondToolStripMenuItem.Text = Resources.KR.SnoozeThirtySecond;
                oneMinToolStripMenuItem.Text = Resources.KR.SnoozeOneMin;
                fiveMinToolStripMenuItem.Text = Resources.KR.SnoozeFiveMin;
                tenMinToolStripMenuItem.Text = Resources.KR.SnoozeTenMin;
                oneHourToolStripMenuItem.Text = Resources.KR.SnoozeOneHour;
            }
            else
            {
                this.languageSelected = "ENGLISH";
                goToGuardianUpdaterToolStripMenuItem.Text = Resources.EN.GotoGuardianUpdater;
                goToGuardianManagerToolStripMenuItem.Text = Resources.EN.GotoGuardianManager;
                exitToolStripMenuItem.Text = Resources.EN.Exit;
                snoozeToolStripMenuItem.Text = Resources.EN.Snooze;
                thirtySecondToolStripMenuItem.Text = Resources.EN.SnoozeThirtySecond;
                oneMinToolStripMenuItem.Text = Resources.EN.SnoozeOneMin;
                fiveMinToolStripMenuItem.Text = Resources.EN.SnoozeFiveMin;
                tenMinToolStripMenuItem.Text = Resources.EN.SnoozeTenMin;
                oneHourToolStripMenuItem.Text = Resources.EN.SnoozeOneHour;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Cancelling a source makes that loop's pending Task.Delay throw, which ends the old loop.
        /// StartAllAsync then creates fresh sources and loops, and each new loop does its first
        /// pass immediately. For example, choosing "1 Min" checks at once and then every 60000 ms.
        /// A pending update popup is also cancelled, though the new update loop may schedule
        /// another.
        /// </summary>
        public void RestartAllCToken()
        {
            if (ctsShow != null)
            {
                if (ctsShow.Token.CanBeCanceled)
                {
                    ctsShow.Cancel();
                }
            }

            ctsUpdate?.Cancel();
            ctsHealth?.Cancel();
            ctsPwd?.Cancel();
            ctsPwdResp?.Cancel();
            ctsCrashReport?.Cancel();
            StartAllAsync();
        }

        /// <summary>
        /// Each starter checks justShowingUpdate on its own, so during the update-complete window
        /// this call starts nothing.
        /// </summary>
        public void StartAllAsync()
        {
            this.CheckUpdate();
            this.CheckLocalServerHealthAsync();
            this.CheckPwd();
            this.CheckPwdAsyncResp();
            this.CheckCrashReporter();
        }

        private void CheckPwdAsyncResp()
        {
            if (justShowingUpdate)
            {
                return; // started once the update-complete notification is over
            }

            log.Debug("Run CheckPwd Async Resp");
            
            ctsPwdResp = new CancellationTokenSource();
            Task.Run(
                async () => { await CheckPwdRespRoutine(ctsPwdResp.Token); },
                ctsPwdResp.Token
            );
        }
        
        /// <summary>
        /// Unlike CheckPwdRoutine, every message returned by PwdChangeNotifResp produces an error
        /// balloon, with no changeNeeded test. This loop waits a fixed 1000 ms and ignores
        /// checkTimeGap.
        /// </summary>
        private async Task CheckPwdRespRoutine(CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    //result from local server when Wrong Password
                    JObject changeResultMsg = this.server.PwdChangeNotifResp();

                    if (this.languageSelected == "KOREAN")
                    {
                        string msg = Resources.KR.NotificationWrongPasswordContext;
                        // The JObject indexer gives null for a missing "userId", so ToString
                        // throws. The catch below logs that and rethrows, ending this loop until
                        // the next restart.
                        msg = msg.Replace("{%user}", changeResultMsg["userId"].ToString());
                        this.notifyIcon_updater.ShowBalloonTip(
                            600,
                            Resources.KR.NotificationWrongPassword,
                            msg,
                            ToolTipIcon.Error);
                    }
                    else
                    {
                        string msg = Resources.EN.NotificationWrongPasswordContext;
                        msg = msg.Replace("{%user}", changeResultMsg["userId"].ToString());
                        this.notifyIcon_updater.ShowBalloonTip(
                            600,
                            Resources.EN.NotificationWrongPassword,
                            msg,
                            ToolTipIcon.Error);
                    }

                    // Makes the next balloon click open the manager so the user can deal with the
                    // password.
                    this.openGuardianManager = true;
                }
                catch (Exception e)
                {
                    this.log.Error(e.Message);
                    this.log.Error(e.StackTrace);
                    // Rethrowing faults the Task.Run task and stops polling; nothing restarts the
                    // loop except RestartAllCToken.
                    throw;
                }
                // Cancellation is checked after each pass, and Task.Delay also throws if the token
                // is cancelled during the wait.
                ct.ThrowIfCancellationRequested();
                await Task.Delay(1000, ct);
            }
        }

        public void CheckPwd()
        {
            if (justShowingUpdate)
            {
                return; // started once the update-complete notification is over
            }

            ctsPwd = new CancellationTokenSource();
            Task.Run(
                async () => { await CheckPwdRoutine(ctsPwd.Token); },
                ctsPwd.Token
            );
        }

        private async Task CheckPwdRoutine(CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    JObject changeMsg = this.server.PwdChangeNotif();

                    // The value is compared as upper-case text, so both a JSON boolean true (whose
                    // ToString is "True") and the string "true" match. A missing key skips the
                    // notice.
                    if (changeMsg.ContainsKey("changeNeeded") && changeMsg["changeNeeded"].ToString().ToUpper() == "TRUE")
                    {
                        if (this.languageSelected == "KOREAN")
                        {
                            string msg = Resources.KR.NotificationWrongPasswordContext;
                            msg = msg.Replace("{%user}", changeMsg["userId"].ToString());
                            this.notifyIcon_updater.ShowBalloonTip(
                                600,
                                Resources.KR.NotificationWrongPassword,
                                msg,
                                ToolTipIcon.Error);
                        }
                        else
                        {
                            string msg = Resources.EN.NotificationWrongPasswordContext;
                            msg = msg.Replace("{%user}", changeMsg["userId"].ToString());
                            this.notifyIcon_updater.ShowBalloonTip(
                                600,
                                Resources.EN.NotificationWrongPassword,
                                msg,
                                ToolTipIcon.Error);
                        }

                        this.openGuardianManager = true;
                    }
                }
                catch (Exception e)
                {
                    this.log.Error(e.Message);
                    this.log.Error(e.StackTrace);
                    throw;
                }
                ct.ThrowIfCancellationRequested();
                await Task.Delay(this.checkTimeGap, ct);
            }
        }

        public void CheckCrashReporter()
        {
            if (justShowingUpdate)
            {
                return; // started once the update-complete notification is over
            }

            ctsCrashReport = new CancellationTokenSource();
            Task.Run(
                async () => { await CheckCrashReporterRoutine(ctsCrashReport.Token); },
                ctsCrashReport.Token
            );
        }

        /// <summary>
        /// Restarts the crash reporter whenever no process with that name exists, checking once per
        /// checkTimeGap.
        /// </summary>
        private async Task CheckCrashReporterRoutine(CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    if (Process.GetProcessesByName("GuardianCrashReporter").Length == 0)
                    {
                        // Splits the entry assembly path on backslashes and rejoins every segment
                        // except the file name. For example, "C:\App\Checker.exe" becomes
                        // "C:\App\", and the reporter is launched from that folder with the
                        // "startup" argument.
                        String[] mPath = System.Reflection.Assembly.GetEntryAssembly().Location.Split('\\');
                        string runPath = "";

                        for (int i = 0; i < mPath.Length - 1; i++)
                        {
                            runPath += mPath[i] + "\\";
                        }

                        Process.Start(Path.Combine(runPath, "GuardianCrashReporter.exe"), "startup");
                    }

                }
                catch (Exception e)
                {
                    this.log.Error(e.Message);
                    this.log.Error(e.StackTrace);
                    throw;
                }

                ct.ThrowIfCancellationRequested();
                await Task.Delay(this.checkTimeGap, ct);
            }
        }


        public void CheckLocalServerHealthAsync()
        {
            if (justShowingUpdate)
            {
                return; // started once the update-complete notification is over
            }

            ctsHealth = new CancellationTokenSource();
            Task.Run(
                async () => { await CheckHealthRoutine(ctsHealth.Token); },
                ctsHealth.Token
            );
        }

        /// <summary>
        /// Only checks that a process named GuardianLocalServerSrvc exists. While it is absent, an
        /// error balloon repeats on every pass.
        /// </summary>
        private async Task CheckHealthRoutine(CancellationToken ct)
        {
            while (true)
            {
                try
                {
                    if (Process.GetProcessesByName("GuardianLocalServerSrvc").Length == 0)
                    {
                        if (this.languageSelected == "KOREAN")
                        {
                            this.notifyIcon_updater.ShowBalloonTip(600, Resources.KR.NotificationLocalServerFailed, Resources.KR.NotificationLocalServerContext, ToolTipIcon.Error);
                        }
                        else
                        {
                            this.notifyIcon_updater.ShowBalloonTip(600, Resources.EN.NotificationLocalServerFailed, Resources.EN.NotificationLocalServerContext, ToolTipIcon.Error);
                        }
                        // Cleared so a click on this failure balloon opens the updater instead of
                        // the manager.
                        this.openGuardianManager = false;
                    }

                }
                catch (Exception e)
                {
                    this.log.Error(e.Message);
                    this.log.Error(e.StackTrace);
                    throw;
                }

                ct.ThrowIfCancellationRequested();
                await Task.Delay(this.checkTimeGap, ct);
            }
        }

        /// <summary>
        /// Reads the remote XML at GServer.updateAddress + GServer.xmlDB. It remembers the most
        /// recent element name and parses the text found under "version", so the last version
        /// element wins and "url" text is ignored. Any exception is logged and reported as "no
        /// update".
        /// </summary>
        private bool NeedUpdate()
        {
            Version updateVersion = null;
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(GServer.updateAddress + GServer.xmlDB);
                // Ignoring the DTD lets a document with a DOCTYPE be read instead of raising an
                // exception.
                reader.DtdProcessing = DtdProcessing.Ignore;
                reader.MoveToContent();
                string elementName = "";
                // If the root is not GuardianForWindows, updateVersion stays null.
                // Version.CompareTo(null) is positive, so the method then returns false.
                if ((reader.NodeType == XmlNodeType.Element) && (reader.Name == "GuardianForWindows"))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            elementName = reader.Name;
                        }
                        else
                        {
                            if ((reader.NodeType == XmlNodeType.Text) && (reader.HasValue))
                            {
                                switch (elementName)
                                {
                                    case "version":
                                        updateVersion = new Version(reader.Value);
                                        break;
                                    case "url":
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.log.Error(e.Message);
                this.log.Error(e.StackTrace);
                return false;
            }

            finally
            {
                if (reader != null)
                    reader.Close();
            }
            if (Assembly.GetExecutingAssembly().GetName().Version.CompareTo(updateVersion) < 0)
            {
                this.log.Debug("There is an update");
                return true;
            }

            this.log.Debug("No update here");
            return false;
        }

        /// <summary>
        /// Schedules the popup for the start of an hour only when the next check crosses into a new
        /// hour. For example, at 14:55 with a 10-minute gap the next check is 15:05, so the popup
        /// waits until 15:00 (about 300000 ms). Near midnight the target uses nextCheck's date, so
        /// it falls at 00:00 of the next day. If neither branch applies, this pass shows nothing.
        /// </summary>
        private void PopUpOnNextEpoch()
        {
            DateTime nextCheck = DateTime.Now.AddMilliseconds(this.checkTimeGap);
            if (nextCheck.Hour != DateTime.Now.Hour)
            {
                DateTime theHour = new DateTime(nextCheck.Year, nextCheck.Month, nextCheck.Day, nextCheck.Hour, 0, 0);
                int dtDiffval = (int)theHour.Subtract(DateTime.Now).TotalMilliseconds;

                SetWaitingTimeForThePopUp(dtDiffval);
            }
            else
            {
                // Same-hour case where the next check lands in minute zero; the target is then the
                // start of that hour.
                if (nextCheck.Minute == 0)
                {
                    DateTime theMin = new DateTime(nextCheck.Year, nextCheck.Month, nextCheck.Day, nextCheck.Hour, 0, 0);
                    int dtDiffval = (int)theMin.Subtract(DateTime.Now).TotalMilliseconds;

                    SetWaitingTimeForThePopUp(dtDiffval);
                }
            }
        }

        /// <summary>
        /// Overwrites ctsShow on every call, so RestartAllCToken cancels only the most recently
        /// scheduled popup.
        /// </summary>
        private void SetWaitingTimeForThePopUp(int waitTime)
        {
            ctsShow = new CancellationTokenSource();
            Task.Run(
                async () => { await ShowUpdateRoutine(waitTime, ctsShow.Token); },
                ctsShow.Token
            );
        }

        async private Task ShowUpdateRoutine(int waitTime, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(waitTime, ct);
            ShowUpdateNotification();

        }
        
        /// <summary>
        /// Chooses title and text by language. Errors are logged and swallowed here, unlike in the
        /// polling loops.
        /// </summary>
        private void ShowUpdateNotification()
        {
            try
            {
                this.notifyIcon_updater.ShowBalloonTip(600, (this.languageSelected == "KOREAN") ? Resources.KR.NotificationTitle : Resources.EN.NotificationTitle, (this.languageSelected == "KOREAN" ? Resources.KR.UpdaterNotification : Resources.EN.UpdaterNotification), ToolTipIcon.Info);

            }
            catch (Exception e)
            {
                this.log.Error(e.Message);
                this.log.Error(e.StackTrace);
            }
        }

        public void CheckUpdate()
        {
            if (justShowingUpdate)
            {
                return; // started once the update-complete notification is over
            }

            ctsUpdate = new CancellationTokenSource();
            Task.Run(
                async () => { await CheckUpdateRoutine(ctsUpdate.Token); },
                ctsUpdate.Token
            );
        }
        
        /// <summary>
        /// The first check runs as soon as the loop starts. NeedUpdate catches its own errors, so
        /// this loop only ends through cancellation.
        /// </summary>
        private async Task CheckUpdateRoutine(CancellationToken ct)
        {
            while (true)
            {
                if (this.NeedUpdate())
                {
                    PopUpOnNextEpoch();
                }

                ct.ThrowIfCancellationRequested();
                await Task.Delay(this.checkTimeGap, ct);
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Hides the form whenever it is moved while minimized, keeping only the tray icon visible.
        /// </summary>
        private void FormMain_Move(object sender, EventArgs e)
        {
            HideAndRun();
        }

        private void HideAndRun()
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.Hide();
            }
        }

        /// <summary>
        /// Launches GuardianManager.exe from the same folder as the running executable.
        /// </summary>
        private void OpenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianManager.exe"));
        }

        /// <summary>
        /// Environment.Exit ends the whole process, including any background polling loops still
        /// running.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.ExitThread();
            Application.Exit();
            System.Environment.Exit(0);
        }

        private void GoToGuardianUpdaterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianUpdater.exe"));
        }

        /// <summary>
        /// Snooze values are in milliseconds: 30000, 60000, 300000, 600000 and 3600000 for the five
        /// menu items. Each handler sets the gap and then restarts every loop so the new gap
        /// applies.
        /// </summary>
        private void OneMinToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.checkTimeGap = 60000;

            RestartAllCToken();
        }

        private void ThirtySecondToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.checkTimeGap = 30000;
            RestartAllCToken();
        }

        private void FiveMinToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.checkTimeGap = 300000;
            RestartAllCToken();
        }

        private void TenMinToolStripMenuItem_Click(object sender, EventArgs e)
        {

            this.checkTimeGap = 600000;
            RestartAllCToken();
        }

        private void OneHourToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.checkTimeGap = 3600000;
            RestartAllCToken();
        }

        /// <summary>
        /// The designer already starts the form minimized; hiding it after it is shown leaves only
        /// the tray icon visible.
        /// </summary>
        private void Form_shown(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
            this.Hide();
        }

        /// <summary>
        /// One flag serves every balloon, so the last loop to write it decides the target. For
        /// example, a password notice followed by a health failure makes a click open the updater.
        /// A click that launches the manager also clears the flag.
        /// </summary>
        private void BalloonClicked(object sender, EventArgs e)
        {
            if (this.openGuardianManager && !justShowingUpdate)
            {
                this.openGuardianManager = false;
                Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianManager.exe"));
            }
            else
            {
                if (!this.openGuardianManager && !justShowingUpdate)
                {
                    Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianUpdater.exe"));
                }
            }
        }

        private void RunUpdater(object sender, EventArgs e)
        {
            Process.Start(Path.GetDirectoryName(Application.ExecutablePath) + "\\GuardianUpdater.exe");
        }

        /// <summary>
        /// Bound to a double-click on the tray icon, launching the manager from the executable's
        /// folder.
        /// </summary>
        private void RunManager(object sender, EventArgs e)
        {
            Process.Start(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianManager.exe"));
        }
        #endregion
    }
}
