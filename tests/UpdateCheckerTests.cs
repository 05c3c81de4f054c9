extern alias updatechecker;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using updatechecker::GuardianUpdateChecker;
using AES256 = GuardianUpdateChecker.AES256;
using Text = updatechecker::GuardianUpdateChecker.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GuardianTests
{
    // One update checker in the tray for the whole class, beside a running local server and an update web server.
    public class UpdateCheckerFixture : InstallFolderTest
    {
        public readonly TestLocalServer LocalServer;
        public FormMain Form;
        public List<string> BalloonsAtStart;
        public readonly HashSet<string> Shown = new HashSet<string>();
        public readonly TestUpdateServer UpdateServer = new TestUpdateServer();

        public UpdateCheckerFixture()
        {
            UpdateServer.Offer("9.0.0.0");
            LocalServer = TestLocalServer.Start(Dir);
            LocalServer.Ask(TestLocalServer.User("alice", "Alice@Example.com"));
            var config = (JObject)LocalServer.Config.DeepClone();
            config["Updater"]["Basic"]["IISAddress"] = UpdateServer.Address;
            GServer.SetConfig(config);

            var started = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                Form = new FormMain(new string[0]);
                BalloonsAtStart = Balloons();
                var recorder = new System.Windows.Forms.Timer { Interval = 50 };
                recorder.Tick += (s, e) => { lock (Shown) Shown.UnionWith(Balloons()); };
                recorder.Start();
                started.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            started.WaitOne();
        }

        // Runs on the tray program's own thread, as its menu and balloons do.
        public T OnUi<T>(Func<T> action)
        {
            return (T)Form.Invoke(action);
        }

        // The balloons on the screen, as "title|text" (Mono shows each in a BalloonWindow form).
        public static List<string> Balloons()
        {
            var shown = new List<string>();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList().Where(f => f.GetType().Name == "BalloonWindow"))
            {
                var type = form.GetType();
                var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;
                shown.Add(type.GetProperty("Title", flags).GetValue(form) + "|" + type.GetProperty("Text", flags).GetValue(form));
            }
            return shown;
        }

        // Waits until the balloon has been shown (each shows for 600 ms only).
        public bool WaitForBalloon(string balloon)
        {
            for (int i = 0; i < 150; i++)
            {
                lock (Shown)
                {
                    if (Shown.Remove(balloon))
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public new void Dispose()
        {
            UpdateServer.Dispose();
            LocalServer.StopService();
            base.Dispose();
        }
    }

    public class UpdateCheckerTests : IClassFixture<UpdateCheckerFixture>
    {
        private readonly UpdateCheckerFixture fixture;
        private readonly FormMain form;

        public UpdateCheckerTests(UpdateCheckerFixture fixture)
        {
            this.fixture = fixture;
            form = fixture.Form;
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        private void Click(string menuItem)
        {
            fixture.OnUi(() => { Field<ToolStripMenuItem>(form, menuItem).PerformClick(); return 0; });
        }

        [Fact]
        public void StartsInTheTrayWithItsMenuAndOffersTheNewerVersion()
        {
            Assert.True(Field<NotifyIcon>(form, "notifyIcon_updater").Visible);
            Assert.False(form.ShowInTaskbar);
            Assert.Contains(Text.EN.NotificationTitle + "|" + Text.EN.UpdaterNotification, fixture.BalloonsAtStart);
            Assert.Equal(Text.EN.GotoGuardianUpdater, Field<ToolStripMenuItem>(form, "goToGuardianUpdaterToolStripMenuItem").Text);
            var korean = fixture.OnUi(() =>
            {
                form.SyncLanguage("ko-KR");
                var texts = Field<ToolStripMenuItem>(form, "goToGuardianUpdaterToolStripMenuItem").Text + "|" + Field<ToolStripMenuItem>(form, "snoozeeToolStripMenuItem").Text;
                form.SyncLanguage("en-US");
                return texts;
            });
            Assert.Equal(Text.KR.GotoGuardianUpdater + "|" + Text.KR.Snooze_e, korean);
        }

        [Fact]
        public void AnUpdateIsOfferedOnlyWhenTheServedVersionIsNewerThanThisBuild()
        {
            var needUpdate = typeof(FormMain).GetMethod("NeedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                fixture.UpdateServer.Offer("0.9.9.9");
                Assert.False((bool)needUpdate.Invoke(form, null));
                fixture.UpdateServer.Offer("1.0.0.1");
                Assert.True((bool)needUpdate.Invoke(form, null));
                fixture.UpdateServer.Files.Clear(); // the update server answers 404
                Assert.False((bool)needUpdate.Invoke(form, null));
            }
            finally
            {
                fixture.UpdateServer.Offer("9.0.0.0");
            }
        }

        [Fact]
        public void TellsWhenTheLocalServerIsNotRunning()
        {
            // On Mono every other process is listed as mono-sgen, so this balloon always shows here.
            Assert.True(fixture.WaitForBalloon(Text.EN.NotificationLocalServerFailed + "|" + Text.EN.NotificationLocalServerContext));
        }

        [Fact]
        public void AWrongWindowsPasswordIsPushedByTheLocalServerAndFoundByThePoll()
        {
            var balloon = Text.EN.NotificationWrongPassword + "|" + Text.EN.NotificationWrongPasswordContext.Replace("{%user}", "alice");
            File.WriteAllText(Path.Combine(fixture.Dir, "accounts.txt"), "alice:secret\n");
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS", Path.Combine(fixture.Dir, "accounts.txt"));

            var reply = fixture.LocalServer.Ask(TestLocalServer.User("alice", "Alice@Example.com", AES256.Encrypt("PC1", "alice", "old password"), "/passwordLoginAttempt"));
            Assert.Equal(1, (int)reply["rcod"]);
            Assert.True(fixture.WaitForBalloon(balloon));

            Click("snoozeaToolStripMenuItem"); // restarts the checks: the poll asks /passwordChangedNotif at once
            Assert.True(fixture.WaitForBalloon(balloon));
        }

        [Fact]
        public void SnoozeItemsSetTheCheckInterval()
        {
            var intervals = new Dictionary<string, int>
            {
                { "snoozeaToolStripMenuItem", 30000 }, { "snoozebToolStripMenuItem", 60000 }, { "snoozecToolStripMenuItem", 300000 },
                { "snoozeeToolStripMenuItem", 3600000 }, { "snoozedToolStripMenuItem", 600000 }
            };
            foreach (var item in intervals)
            {
                Click(item.Key);
                Assert.Equal(item.Value, fixture.OnUi(() => form.checkTimeGap));
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void KeepsTheCrashReporterRunning()
        {
            Func<bool> running = () => InstallFolderTest.IsRunning("GuardianCrashReporter.exe startup");
            for (int i = 0; i < 100 && running(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(running());

            var home = Environment.CurrentDirectory;
            Environment.CurrentDirectory = InstallFolderTest.BinDir; // the install folder, where the program starts its siblings
            try
            {
                Click("snoozedToolStripMenuItem"); // restarts the checks, the crash reporter check among them
                bool started = false;
                for (int i = 0; i < 100 && !started; i++)
                {
                    Thread.Sleep(100);
                    started = running();
                }
                Assert.True(started);
            }
            finally
            {
                Environment.CurrentDirectory = home;
            }
        }

        [Fact]
        public void UpdateCompleteShowsTheInstalledVersion()
        {
            GServer.updaterRespAddr = "tcp://127.0.0.1:" + (50000 + new Random().Next(10000));
            var version = typeof(FormMain).Assembly.GetName().Version.ToString();
            var balloons = fixture.OnUi(() =>
            {
                using (new FormMain(new[] { "updatecomplete" }))
                {
                    return UpdateCheckerFixture.Balloons();
                }
            });
            Assert.Contains(Text.EN.NotificationTitle + "|" + Text.EN.NotificationUpdateComplete.Replace("{%version}", version), balloons);
        }
    }
}
