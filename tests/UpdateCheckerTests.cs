/*
 * Tests the update checker tray program in two ways. The fixture installs the build into a
 * temporary folder, starts an in-process local server with one account (or only writes the
 * addresses of one that never runs), and points the updater at a test HTTP server that offers
 * 9.0.0.0. It then launches GuardianUpdateChecker.exe under mono, while a background thread lists
 * the X server's top-level windows every 100 ms and records each balloon by its text. The form
 * tests build a single FormMain inside this process, shared by every test of that class, call its
 * private members through reflection, and run menu clicks that show balloons in TrayDriver
 * processes.
 */
extern alias updatechecker;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using updatechecker::GuardianUpdateChecker;
using Newtonsoft.Json.Linq;
using Xunit;
using AES256 = GuardianUpdateChecker.AES256;
using Text = updatechecker::GuardianUpdateChecker.Resources;

namespace GuardianTests
{
    // GuardianUpdateChecker.exe running from an install folder of its own, beside a local server (or none) and an update web server.
    // Its balloons are read off the X server: Mono names each balloon window after its text.
    public class UpdateCheckerFixture : InstallFolderTest, IDisposable
    {
        public readonly TestLocalServer LocalServer;
        public readonly TestUpdateServer UpdateServer = new TestUpdateServer();
        private readonly List<Process> trays = new List<Process>();
        private readonly List<string> balloons = new List<string>();
        /// <summary>
        /// Written by Dispose and read by the watcher thread, so volatile lets the loop see the
        /// change.
        /// </summary>
        private volatile bool watching = true;

        /// <summary>
        /// xUnit creates the class fixture through this public parameterless constructor, which
        /// always includes a local server.
        /// </summary>
        public UpdateCheckerFixture() : this(true)
        {
        }

        internal UpdateCheckerFixture(bool withLocalServer)
        {
            // Offered before the tray starts, so its first check already finds a newer version.
            UpdateServer.Offer("9.0.0.0");
            Install();
            JObject config;
            if (withLocalServer)
            {
                LocalServer = TestLocalServer.Start(Dir);
                // The password test relies on this account existing before the tray starts.
                LocalServer.Ask(TestLocalServer.User("alice", "Alice@Example.com"));
                // A clone, so adding the IIS address does not change the config the server was
                // started with.
                config = (JObject)LocalServer.Config.DeepClone();
            }
            else
            {
                config = TestLocalServer.WriteConfig(Dir); // the addresses of a local server that does not run
            }
            config["Updater"]["Basic"]["IISAddress"] = UpdateServer.Address;
            // Overwrites the config.json that Start or WriteConfig wrote, now with the update
            // server's address; the tray reads it from its working directory.
            File.WriteAllText(Path.Combine(Dir, "config.json"), config.ToString());
            File.WriteAllText(Path.Combine(Dir, "accounts.txt"), "alice:secret\n");
            // Set before StartTray, so the tray process inherits it; the in-process server reads
            // it too.
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS", Path.Combine(Dir, "accounts.txt"));
            new Thread(WatchBalloons) { IsBackground = true }.Start();
            StartTray();
        }

        public void StartTray()
        {
            // Runs from Dir so it finds config.json and the programs it starts; kept so Dispose
            // can kill every tray.
            trays.Add(Process.Start(new ProcessStartInfo("mono", "GuardianUpdateChecker.exe") { WorkingDirectory = Dir, UseShellExecute = false }));
        }

        private void WatchBalloons()
        {
            while (watching)
            {
                var tree = Process.Start(new ProcessStartInfo("xwininfo", "-root -children") { UseShellExecute = false, RedirectStandardOutput = true });
                // Keeps lines whose quoted window name is followed by an empty parenthesised list
                // and takes that quoted name as the balloon text.
                var shown = tree.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Contains("\": ()")).Select(l => l.Split('"')[1]).ToList();
                tree.WaitForExit();
                lock (balloons)
                {
                    foreach (var text in shown.Distinct())
                    {
                        // count each balloon window once: a balloon of the same text shown again is a new window
                        var windows = shown.Count(s => s == text);
                        // The recorded count only grows to the largest number of windows with this
                        // text seen in one poll: two at once add two entries, a later poll with
                        // one adds none, three at once adds one more.
                        while (balloons.Count(b => b == text) < windows)
                        {
                            balloons.Add(text);
                        }
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Polls for up to 20 s, then returns the real count, which may be below or above the one
        /// asked for.
        /// </summary>
        public int WaitForBalloons(string text, int count)
        {
            for (int i = 0; i < 200 && Shown(text) < count; i++)
            {
                Thread.Sleep(100);
            }
            return Shown(text);
        }

        public int Shown(string text)
        {
            // The watcher thread adds to the same list.
            lock (balloons)
            {
                return balloons.Count(b => b == text);
            }
        }

        /// <summary>
        /// Because this class lists IDisposable again, the interface maps to this method, so both
        /// xUnit and using call it. The folder is deleted last, after every process running from it
        /// has been killed and the server stopped.
        /// </summary>
        public new void Dispose()
        {
            watching = false;
            trays.ForEach(t => t.Kill());
            UpdateServer.Dispose();
            LocalServer?.StopService();
            base.Dispose();
        }
    }

    /// <summary>
    /// One fixture serves every test in this class, so tray processes and balloon counts build up
    /// across them.
    /// </summary>
    public class UpdateCheckerTests : IClassFixture<UpdateCheckerFixture>
    {
        private readonly UpdateCheckerFixture fixture;

        public UpdateCheckerTests(UpdateCheckerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void OffersTheNewerVersionOfTheUpdateServer()
        {
            Assert.True(fixture.WaitForBalloons(Text.EN.UpdaterNotification, 1) >= 1);
        }

        [Fact]
        public void AWrongWindowsPasswordIsPushedByTheLocalServerAndFoundByThePollAtStart()
        {
            var balloon = Text.EN.NotificationWrongPasswordContext.Replace("{%user}", "alice");
            fixture.WaitForBalloons(Text.EN.NotificationLocalServerContext, 1); // the tray has started its checks
            Thread.Sleep(2000);
            var reply = fixture.LocalServer.Ask(TestLocalServer.User("alice", "Alice@Example.com", AES256.Encrypt("PC1", "alice", "old password"), "/passwordLoginAttempt"));
            // The stored Windows password is "secret", so the server refuses this attempt with
            // rcod 1 and pushes a notice to the tray.
            Assert.Equal(1, (int)reply["rcod"]);
            var pushed = fixture.WaitForBalloons(balloon, 1);
            // Exactly one balloon: the push reaches only the tray that is running.
            Assert.Equal(1, pushed);

            fixture.StartTray(); // a second tray program asks /passwordChangedNotif when it starts
            // The second tray finds the same wrong-password state by polling and shows its own
            // balloon, making two.
            Assert.Equal(2, fixture.WaitForBalloons(balloon, 2));
        }

        [Fact]
        public void KeepsTheCrashReporterRunning()
        {
            // Polls for up to 20 s for a process started by any parent whose command line contains
            // "GuardianCrashReporter.exe startup".
            for (int i = 0; i < 200 && InstallFolderTest.Pids("GuardianCrashReporter.exe startup", 0).Count == 0; i++)
            {
                Thread.Sleep(100);
            }
            Assert.NotEmpty(InstallFolderTest.Pids("GuardianCrashReporter.exe startup", 0));
        }
    }

    public class UpdateCheckerWithoutLocalServerTests
    {
        [Fact]
        public void TellsWhenTheLocalServerIsNotRunning()
        {
            // Builds its own fixture with no local server, which using disposes when the test
            // ends.
            using (var tray = new UpdateCheckerFixture(false))
            {
                Assert.True(tray.WaitForBalloons(Text.EN.NotificationLocalServerContext, 1) >= 1);
            }
        }
    }

    // The tray form itself, in this process: its menu, the version check and the update-complete start.
    public class UpdateCheckerFormTests : InstallFolderTest
    {
        /// <summary>
        /// Static because xUnit constructs this class anew for each test; only the first
        /// construction builds the form, and later tests reuse it along with its config.
        /// </summary>
        private static FormMain form;
        private static List<string> balloonsAtStart;
        private static readonly TestUpdateServer UpdateServer = new TestUpdateServer();

        public UpdateCheckerFormTests()
        {
            if (form == null)
            {
                // WriteConfig also writes config.json into this test's folder; SetConfig passes
                // the same object to the form's code before the form is built.
                var config = TestLocalServer.WriteConfig(Dir); // no local server: the form's own checks wait for it
                config["Updater"]["Basic"]["IISAddress"] = UpdateServer.Address;
                GServer.SetConfig(config);
                OutsideTheTestContext(() =>
                {
                    form = new FormMain(new[] { "updatecomplete" });
                    // Captured straight after construction, since the "updatecomplete" argument
                    // shows its balloon while the form is being built.
                    balloonsAtStart = Balloons();
                });
            }
        }

        // The form's checks run as async void methods; off the test's synchronization context, which would wait for them.
        private static void OutsideTheTestContext(Action action)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            thread.Start();
            // Fails the test if the action takes more than 60 s; an exception on the worker thread
            // is rethrown here on the test thread.
            Assert.True(thread.Join(60000));
            if (failure != null)
            {
                throw failure;
            }
        }

        private static List<string> Balloons()
        {
            // DeclaredOnly picks the Title and Text that BalloonWindow declares itself, not those
            // it inherits from Form; each entry reads "title|text".
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
            return Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow")
                .Select(f => f.GetType().GetProperty("Title", flags).GetValue(f) + "|" + f.GetType().GetProperty("Text", flags).GetValue(f)).ToList();
        }

        [Fact]
        public void UpdateCompleteShowsTheInstalledVersion()
        {
            var version = typeof(FormMain).Assembly.GetName().Version.ToString();
            // The balloon text is the resource with {%version} replaced by the version of the
            // assembly that holds FormMain.
            Assert.Contains(Text.EN.NotificationTitle + "|" + Text.EN.NotificationUpdateComplete.Replace("{%version}", version), balloonsAtStart);
            Assert.True(Field<NotifyIcon>(form, "notifyIcon_updater").Visible);
            Assert.False(form.ShowInTaskbar);
        }

        [Fact]
        public void TheMenuIsInEnglishOrKorean()
        {
            Assert.Equal(Text.EN.GotoGuardianUpdater, Field<ToolStripMenuItem>(form, "goToGuardianUpdaterToolStripMenuItem").Text);
            OutsideTheTestContext(() => form.SyncLanguage("ko-KR"));
            Assert.Equal(Text.KR.GotoGuardianUpdater + "|" + Text.KR.SnoozeOneHour,
                Field<ToolStripMenuItem>(form, "goToGuardianUpdaterToolStripMenuItem").Text + "|" + Field<ToolStripMenuItem>(form, "oneHourToolStripMenuItem").Text);
            // Switches back to English because later tests share the form.
            OutsideTheTestContext(() => form.SyncLanguage("en-US"));
        }

        [Fact]
        public void AnUpdateIsOfferedOnlyWhenTheServedVersionIsNewerThanThisBuild()
        {
            var needUpdate = typeof(FormMain).GetMethod("NeedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
            var answers = new List<bool>();
            foreach (var version in new[] { "0.9.9.9", "1.0.0.1", null })
            {
                UpdateServer.Files.Clear(); // no version: the update server answers 404
                if (version != null)
                {
                    UpdateServer.Offer(version);
                }
                OutsideTheTestContext(() => answers.Add((bool)needUpdate.Invoke(form, null)));
            }
            Assert.Equal(new[] { false, true, false }, answers);
        }

        [Fact]
        public void ASnoozeCancelsTheUpdatePopUpItsWaitingFor()
        {
            var showUpdate = typeof(FormMain).GetMethod("ShowUpdateRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
            var snooze = new CancellationTokenSource();
            Task popUp = null;
            // Invoked off the test's context, and the Task it returns is kept so its cancellation
            // can be observed.
            OutsideTheTestContext(() => popUp = (Task)showUpdate.Invoke(form, new object[] { 5000, snooze.Token }));
            snooze.Cancel(); // as RestartAllCToken cancels ctsShow
            // Task.Wait reports the cancellation wrapped in an AggregateException, which must
            // arrive within two seconds.
            Assert.Throws<AggregateException>(() => popUp.Wait(2000));
        }

        [Fact]
        public void SnoozeItemsSetTheCheckInterval()
        {
            // Each snooze item's field name, paired with the interval in milliseconds that
            // TrayDriver prints after clicking it.
            var intervals = new Dictionary<string, string>
            {
                { "thirtySecondToolStripMenuItem", "30000" }, { "oneMinToolStripMenuItem", "60000" }, { "fiveMinToolStripMenuItem", "300000" },
                { "tenMinToolStripMenuItem", "600000" }, { "oneHourToolStripMenuItem", "3600000" }
            };
            // Gives the driver a config with fresh ports and no server running at them.
            File.WriteAllText(Path.Combine(Dir, "config.json"), TestLocalServer.WriteConfig(Dir).ToString());
            foreach (var item in intervals)
            {
                var driver = Process.Start(new ProcessStartInfo("mono", "TrayDriver.exe \"" + Path.Combine(Dir, "config.json") + "\" " + item.Key)
                {
                    WorkingDirectory = BinDir, UseShellExecute = false, RedirectStandardOutput = true
                });
                // ReadToEnd runs before WaitForExit, so a full output pipe cannot block the
                // driver.
                Assert.Equal(item.Value, driver.StandardOutput.ReadToEnd().Trim());
                driver.WaitForExit();
            }
        }

        [Fact]
        public void GoToItemsStartTheManagerAndTheUpdaterOfTheInstallFolder()
        {
            // Copies the programs into Dir, and the driver runs from there, so the items start the
            // copies in Dir.
            Install();
            var config = TestLocalServer.WriteConfig(Dir);
            foreach (var item in new[] { "goToGuardianManagerToolStripMenuItem", "goToGuardianUpdaterToolStripMenuItem" })
            {
                Process.Start(new ProcessStartInfo("mono", "TrayDriver.exe config.json " + item) { WorkingDirectory = Dir, UseShellExecute = false }).WaitForExit();
            }
            // Found by the full path in their command line, which proves they started from the
            // install folder.
            var manager = WaitForProcess(Path.Combine(Dir, "GuardianManager.exe"), 0);
            var updater = WaitForProcess(Path.Combine(Dir, "GuardianUpdater.exe"), 0);
            Assert.Equal(0, (int)TestLocalServer.Ask(config, "{\"path\":\"/usersAll\"}")["rcod"]); // the updater has started the local server
            // Stops the local server that the updater started, so it does not outlive the test.
            GuardianUpdater.ServiceUtils.StopService("GuardianLocalServerSrvc", 10000);
            manager.Kill();
            updater.Kill();
        }
    }
}
