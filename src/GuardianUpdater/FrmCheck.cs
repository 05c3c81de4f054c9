/*
 * Shows the installed and offered versions in Korean or English and offers an update. The
 * constructor asks GServerIIS for the version file, so the network call runs before the window
 * appears. The Update button is enabled only when the offered version is newer. Clicking it
 * downloads and unpacks the package, starts the unpacked updater with the extract command and the
 * install folder, and closes this window.
 */
using MetroFramework.Forms;
using NLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GuardianUpdater.Resources;

namespace GuardianUpdater
{
    // The updater window: installed and offered version, and Update when the offered one is newer.
    public partial class FrmCheck : MetroForm
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private GServerIIS server = GServerIIS.GetInstance();
        /// <summary>
        /// Matches any UI culture whose name contains KR after uppercasing, such as ko-KR; every
        /// other culture gets the English resources.
        /// </summary>
        private bool korean = CultureInfo.CurrentUICulture.Name.ToUpper().Contains("KR");

        public FrmCheck()
        {
            InitializeComponent();

            // Runs before the labels are filled because it sets GServerIIS.offeredVersion, which
            // the offered label reads.
            bool newer = server.CheckForUpdate();
            Text = korean ? KR.Title : EN.Title;
            labelInstalled.Text = (korean ? KR.InstalledVersion : EN.InstalledVersion).Replace("{%version}", GServerIIS.installedVersion.ToString());
            // offeredVersion stays null until a check has read the version file, and "-" is shown
            // instead; {%version} is the placeholder in the resource text.
            labelOffered.Text = (korean ? KR.OfferedVersion : EN.OfferedVersion).Replace("{%version}", GServerIIS.offeredVersion?.ToString() ?? "-");
            labelStatus.Text = newer ? (korean ? KR.UpdateAvailable : EN.UpdateAvailable) : (korean ? KR.UpToDate : EN.UpToDate);
            btnUpdate.Text = korean ? KR.BtnUpdate : EN.BtnUpdate;
            btnUpdate.Enabled = newer;
            btnClose.Text = korean ? KR.BtnClose : EN.BtnClose;
        }

        // Unpacks the package, then the downloaded updater replaces the files of this install folder.
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            string installFolder = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                // A download or unpack failure is logged and rethrown, so the updater below is not
                // started.
                server.DownloadUpdate();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                throw;
            }
            // Runs the copy of GuardianUpdater.exe unpacked into the temp folder, not this
            // executable. The install folder is quoted so a path with spaces stays one argument,
            // as in extract "C:\Program Files\Guardian". Process.Start does not wait for the new
            // process.
            Process.Start(new ProcessStartInfo(Path.Combine(GServerIIS.TempUpdateFolder, "GuardianUpdater.exe"), "extract \"" + installFolder + "\"")
            {
                WorkingDirectory = installFolder,
                UseShellExecute = false
            });
            Close();
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
