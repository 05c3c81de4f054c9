/*
 * Exercises the updater end to end against a local update web server. The constructor writes a
 * config whose updater address points at that server and passes the updater section to GServerIIS,
 * so every version check in the tests reads what updateServer offers. The tests cover version
 * comparison, the check window, starting the local server service, a full download-and-extract
 * update that restarts the service, the tray driver's update command, and the crash reporter on a
 * bad extract call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GuardianUpdater;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GuardianTests
{
    // The updater against an update web server, in an install folder of its own.
    public class UpdaterTests : InstallFolderTest, IDisposable
    {
        private readonly TestUpdateServer updateServer = new TestUpdateServer();
        private readonly JObject config;

        public UpdaterTests()
        {
            config = TestLocalServer.WriteConfig(Dir);
            // The address is replaced before the file is written, so both config.json and the
            // in-memory config point at this test's server.
            config["Updater"]["Basic"]["IISAddress"] = updateServer.Address;
            File.WriteAllText(Path.Combine(Dir, "config.json"), config.ToString());
            // GServerIIS takes its settings from this call, so GetInstance in the tests sees the
            // test server's address.
            GServerIIS.SetConfig((JObject)config["Updater"]);
        }

        /// <summary>
        /// Hides the base Dispose so the update server is stopped first and the folder cleanup in
        /// the base runs after it.
        /// </summary>
        public new void Dispose()
        {
            updateServer.Dispose();
            base.Dispose();
        }

        [Fact]
        public void AnUpdateIsOfferedOnlyWhenTheServedVersionIsNewerThanThisBuild()
        {
            var server = GServerIIS.GetInstance();
            updateServer.Offer("1.0.0.1", "http://localhost/p.zip");
            Assert.True(server.CheckForUpdate());
            Assert.Equal("1.0.0.1|http://localhost/p.zip", GServerIIS.offeredVersion + "|" + GServerIIS.packageUrl);
            // An equal version is not newer, so this returns false; with Files cleared nothing is
            // served and the check still returns false rather than throwing.
            updateServer.Offer("1.0.0.0");
            Assert.False(server.CheckForUpdate());
            updateServer.Files.Clear();
            Assert.False(server.CheckForUpdate());
        }

        [Fact]
        public void TheWindowShowsBothVersionsAndOffersUpdateOnlyWhenNewer()
        {
            updateServer.Offer("9.1.0.0");
            using (var window = new FrmCheck())
            {
                Assert.Equal("Installed version: 1.0.0.0|Latest version: 9.1.0.0|" + GuardianUpdater.Resources.EN.UpdateAvailable,
                    Field<Label>(window, "labelInstalled").Text + "|" + Field<Label>(window, "labelOffered").Text + "|" + Field<Label>(window, "labelStatus").Text);
                Assert.True(Field<Button>(window, "btnUpdate").Enabled);
            }
            updateServer.Offer("0.1.0.0");
            using (var window = new FrmCheck())
            {
                Assert.Equal(GuardianUpdater.Resources.EN.UpToDate, Field<Label>(window, "labelStatus").Text);
                Assert.False(Field<Button>(window, "btnUpdate").Enabled);
            }
        }

        [Fact]
        public void WithoutArgumentsTheLocalServerServiceIsStartedFirst()
        {
            Install();
            // The lock file holds the service's process id, read later as oldPid, so its absence
            // shows no service is running yet.
            Assert.False(File.Exists(Path.Combine(Dir, "GuardianLocalServerSrvc.lock")));

            GuardianUpdater.Program.CheckLocalServerHealth();
            try
            {
                Assert.Equal(0, (int)TestLocalServer.Ask(config, "{\"path\":\"/usersAll\"}")["rcod"]);
            }
            finally
            {
                // Stopped in finally so a failed query still leaves no service behind; the assert
                // after it expects the lock file to be gone.
                ServiceUtils.StopService("GuardianLocalServerSrvc", 10000);
            }
            Assert.False(File.Exists(Path.Combine(Dir, "GuardianLocalServerSrvc.lock")));
        }

        [Fact]
        public void UpdateReplacesTheInstalledFilesRecordsTheInstallAndRunsTheLocalServerAgain()
        {
            Install();
            var package = Path.Combine(Dir, "package");
            Directory.CreateDirectory(package);
            foreach (var file in Directory.GetFiles(Dir).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll") || f.EndsWith(".json")))
            {
                File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
            }
            // The package differs from the install only in its log level, so finding INFO in
            // config.json later proves extraction overwrote the installed files.
            File.WriteAllText(Path.Combine(package, "config.json"), config.ToString().Replace("\"DEBUG\"", "\"INFO\""));
            var zip = Path.Combine(Dir, "package.zip");
            ZipFile.CreateFromDirectory(package, zip);
            updateServer.Files["/GuardianForWindows.zip"] = File.ReadAllBytes(zip);
            updateServer.Offer("9.0.0.0", updateServer.Address + "/GuardianForWindows.zip");
            GuardianUpdater.Program.CheckLocalServerHealth();
            var oldPid = File.ReadAllText(Path.Combine(Dir, "GuardianLocalServerSrvc.lock"));
            Assert.Equal(0, (int)TestLocalServer.Ask(config, "{\"path\":\"/usersAll\"}")["rcod"]);

            // What Update in the window does: download and unpack, then the downloaded updater installs it.
            var server = GServerIIS.GetInstance();
            Assert.True(server.CheckForUpdate());
            server.DownloadUpdate();
            Assert.True(File.Exists(Path.Combine(GServerIIS.TempUpdateFolder, "GuardianUpdater.exe")));
            // Runs the downloaded updater with extract and the install folder, the step the window
            // hands over to after downloading.
            var extract = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(GServerIIS.TempUpdateFolder, "GuardianUpdater.exe") + "\" extract \"" + Dir + "\"")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false
            });
            try
            {
                WaitFor(() => File.ReadAllText(Path.Combine(Dir, "config.json")).Contains("\"INFO\""));
                // A different process id in the lock file shows the service was restarted, not
                // left running.
                WaitFor(() => File.Exists(Path.Combine(Dir, "GuardianLocalServerSrvc.lock")) && File.ReadAllText(Path.Combine(Dir, "GuardianLocalServerSrvc.lock")) != oldPid);
                Assert.Equal(0, (int)TestLocalServer.Ask(config, "{\"path\":\"/usersAll\"}")["rcod"]);
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Guardian\GuardianForWindows"))
                {
                    Assert.Equal(Dir + "|1.0.0.0", key.GetValue("InstallLocation") + "|" + key.GetValue("Version"));
                }
                // A product key that does not exist reads as null.
                Assert.Null(RegistryUtils.CheckRegValue(RegistryType.LocalMachine, @"SOFTWARE\Guardian\NoSuchProduct", "Version"));
            }
            finally
            {
                // Killed in finally because the extract process may still be running when the
                // asserts finish or fail.
                extract.Kill();
                ServiceUtils.StopService("GuardianLocalServerSrvc", 10000);
            }

            server.DeleteTempUpdateFolder(); // GuardianUpdater.exe clean
            Assert.False(Directory.Exists(GServerIIS.TempUpdateFolder));
        }

        [Fact]
        public void UpdateShowsTheWindowOnceWhenANewerVersionIsOffered()
        {
            Install();
            updateServer.Offer("9.0.0.0");
            var driver = Process.Start(new ProcessStartInfo("mono", "TrayDriver.exe config.json updater update") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true });
            // The driver must print window exactly once, then done.
            Assert.Equal("window\ndone", driver.StandardOutput.ReadToEnd().Trim());
            driver.WaitForExit();
        }

        [Fact]
        public void ExtractWithoutAFolderStartsTheCrashReporterAndFails()
        {
            var updater = Process.Start(new ProcessStartInfo("mono", "GuardianUpdater.exe extract") { WorkingDirectory = BinDir, UseShellExecute = false });
            // Extract with no folder should launch the crash reporter with the updater argument;
            // killing it lets the updater exit.
            WaitForProcess("GuardianCrashReporter.exe updater", updater.Id).Kill();
            Assert.True(updater.WaitForExit(20000));
            // The failed extract must end with a nonzero exit code.
            Assert.NotEqual(0, updater.ExitCode);
        }
    }
}
