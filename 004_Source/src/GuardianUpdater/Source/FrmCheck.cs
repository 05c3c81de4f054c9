using MetroFramework;
using MetroFramework.Forms;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace GuardianUpdater
{
    // The updater window: installed and offered version, and Update when the offered one is newer.
    public class FrmCheck : MetroForm
    {
        private readonly GServerIIS server = GServerIIS.GetInstance();
        private readonly Label labelInstalled = new Label { Location = new Point(23, 70), AutoSize = true };
        private readonly Label labelOffered = new Label { Location = new Point(23, 100), AutoSize = true };
        private readonly Label labelStatus = new Label { Location = new Point(23, 140), Size = new Size(354, 40) };
        private readonly Button btnUpdate = new Button { Location = new Point(23, 200), Size = new Size(170, 37) };
        private readonly Button btnClose = new Button { Location = new Point(207, 200), Size = new Size(170, 37) };

        public FrmCheck()
        {
            ResourceManager text = CultureInfo.CurrentUICulture.Name.ToUpper().Contains("KR") ? Resources.KR.ResourceManager : Resources.EN.ResourceManager;
            bool newer = server.CheckForUpdate();

            Text = text.GetString("Title");
            labelInstalled.Text = text.GetString("InstalledVersion").Replace("{%version}", GServerIIS.InstalledVersion.ToString());
            labelOffered.Text = text.GetString("OfferedVersion").Replace("{%version}", server.OfferedVersion?.ToString() ?? "-");
            labelStatus.Text = text.GetString(newer ? "UpdateAvailable" : "UpToDate");
            btnUpdate.Text = text.GetString("BtnUpdate");
            btnUpdate.Enabled = newer;
            btnClose.Text = text.GetString("BtnClose");
            btnUpdate.Click += BtnUpdate_Click;
            btnClose.Click += (sender, e) => Close();

            ClientSize = new Size(400, 260);
            Controls.AddRange(new Control[] { labelInstalled, labelOffered, labelStatus, btnUpdate, btnClose });
            MaximizeBox = false;
            MinimizeBox = false;
            Resizable = false;
            ShadowType = MetroFormShadowType.DropShadow;
            Style = MetroColorStyle.White;
        }

        // Unpacks the package, then the downloaded updater replaces the files of this install folder.
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            string installFolder = Path.GetDirectoryName(Application.ExecutablePath);
            server.DownloadUpdate();
            Process.Start(new ProcessStartInfo(Path.Combine(GServerIIS.TempUpdateFolder, "GuardianUpdater.exe"), "extract \"" + installFolder + "\"")
            {
                WorkingDirectory = installFolder,
                UseShellExecute = false
            });
            Close();
        }
    }
}
