/*
 * Drives GuardianMFA's windows together with a TestLocalServer and the GuardianStandIn server.
 * StartWindow writes the config to config.json and starts TrayDriver under Mono with a window name
 * and arguments. Shown reads the driver's output up to the next qr, ids, box or closed line. Tests
 * act as the phone through the Guardian server and read the window's result back from the local
 * server with /getMFAResultN. The OTP form runs on a thread here with its own message loop, where
 * a timer records and closes each message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MFAUtils;
using MFAUtils.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GuardianTests
{
    // GuardianMFA's windows beside the local server and the Guardian stand-in. The QR and Guardian ID windows await their work, so they run
    // in tests/TrayDriver, a process with one UI thread as GuardianMFA.exe has; the others run here.
    public class GuardianMFATests : InstallFolderTest, IClassFixture<GuardianStandIn>
    {
        private readonly GuardianStandIn guardian;

        public GuardianMFATests(GuardianStandIn guardian)
        {
            this.guardian = guardian;
        }

        private Process StartWindow(JObject config, params string[] args)
        {
            File.WriteAllText(Path.Combine(Dir, "config.json"), config.ToString());
            // Arguments are joined with spaces, so an empty one only adds a trailing space.
            return Process.Start(new ProcessStartInfo("mono", "TrayDriver.exe \"" + Path.Combine(Dir, "config.json") + "\" mfa " + string.Join(" ", args))
            {
                WorkingDirectory = BinDir, UseShellExecute = false, RedirectStandardOutput = true
            });
        }

        // The next thing the window shows (the program's own console output aside); null once it has exited.
        private static string Shown(Process window)
        {
            string line;
            // For example, a line "qr <id> <url>" is returned and any lines before it are skipped.
            // ReadLine gives null once the driver has closed its output, which ends the loop with
            // null.
            while ((line = window.StandardOutput.ReadLine()) != null && !new[] { "qr ", "ids ", "box ", "closed" }.Any(line.StartsWith))
            {
            }
            return line;
        }

        [Fact]
        public void ProviderShowsTheServersQrAndTheApprovedLoginReachesTheLocalServer()
        {
            var service = TestLocalServer.Start(Dir, guardian.Address);
            try
            {
                service.Ask(TestLocalServer.User("bob", "bob@example.com", "tokB"));
                var window = StartWindow(service.Config, "provider");
                var qr = Shown(window).Split(' ');
                Assert.Equal("guardian://qr/" + qr[1], qr[2]);
                Thread.Sleep(1500);
                var channelKey = guardian.Request("POST", "/phone/scan?qrId=" + qr[1] + "&userKey=bob@example.com");
                guardian.Request("POST", "/phone/answer?channelKey=" + channelKey + "&status=AUTHCOMPLETED");
                // The closing line reports the seconds left, which must be between 50 and 59.
                Assert.Matches("^closed 5[0-9] S remaining.$", Shown(window));
                window.WaitForExit();
                // After the approval the local server holds the result for this domain and user:
                // code 200 with the registered token and key.
                var mfa = service.Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"bob\"}");
                Assert.Equal("200|tokB|bob@example.com", mfa["rcod"] + "|" + mfa["data"]["token"] + "|" + mfa["data"]["userKey"]);

                window = StartWindow(service.Config, "provider"); // canceled on the phone: the box names the Guardian code
                channelKey = guardian.Request("POST", "/phone/scan?qrId=" + Shown(window).Split(' ')[1] + "&userKey=bob@example.com");
                guardian.Request("POST", "/phone/answer?channelKey=" + channelKey + "&status=AUTHCANCELED");
                // A cancel gives the failure box with 2001 filled into the message; its newlines
                // become spaces because the box is compared as one output line.
                Assert.Equal("box " + EN.ErrorFailed + "|" + EN.DefaultFailedWithMessage.Replace("{%ecod}", "2001").Replace('\n', ' '), Shown(window));
                window.WaitForExit();
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void ProviderCancelDeletesTheRequestAndWithoutTheServerTheNoConnectionBoxShows()
        {
            var config = TestLocalServer.WriteConfig(Dir, guardian.Address); // the QR request itself needs no local server
            var window = StartWindow(config, "provider", "CancelQR");
            // With CancelQR the window shows its QR and then closes, deleting the request.
            var qrId = Shown(window).Split(' ')[1];
            Assert.StartsWith("closed", Shown(window));
            GServer.SetConfig(config);
            var started = DateTime.Now;
            GServer.GetInstance().QRAuthStomp(qrId); // a deleted request answers at once, a live one waits for the phone
            // The call on the deleted request must return within 10 s.
            Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));

            config["Common"]["GuardianHostAddress"] = "https://localhost:1";
            // With no Guardian server on port 1, the window shows the no-internet failure box
            // instead of a QR.
            Assert.Equal("box " + EN.ErrorFailed + "|" + EN.ErrorNoInternet, Shown(StartWindow(config, "provider")));
        }

        [Fact]
        public void NoArgumentShowsThePlaceholderQrWithTheLogo()
        {
            var window = StartWindow(TestLocalServer.WriteConfig(Dir), "none");
            // With none, the QR line has an empty id, hence the two spaces.
            Assert.Equal("qr  https://www.google.com", Shown(window));
            // Killed, since the test needs nothing more from the window.
            window.Kill();
        }

        [Fact]
        public void GuardianIdChoiceAuthenticatesTheChosenIdShowsTheFailureOrCancels()
        {
            var service = TestLocalServer.Start(Dir, guardian.Address);
            try
            {
                service.Ask(TestLocalServer.User("carol", "carol@example.com", "tokC"));
                // Two Guardian ids for one local user: the window lists both, and index 1 picks
                // the second, which the phone then answers.
                service.Ask(TestLocalServer.User("carol", "carol2@example.com", "tokC"));
                // Only a canceled answer and an unreachable server expect a box; the other cases
                // expect just the closing line.
                var boxes = new Dictionary<string, string>
                {
                    { "AUTHCANCELED", "box " + EN.ErrorFailed + "|" + EN.DefaultFailed.Replace('\n', ' ') }, { "down", "box " + EN.ErrorFailed + "|" + EN.ErrorNoInternet }
                };
                foreach (var answer in new[] { "AUTHCOMPLETED", "AUTHCANCELED", "CancelBtn", "down" })
                {
                    // Each pass queues a new MFA request for the user, which the window then
                    // serves.
                    Assert.Equal(0, (int)service.Ask("{\"path\":\"/reqAndAuthN\",\"domain\":\"PC1\",\"userId\":\"carol\"}")["rcod"]);
                    // A deep copy, so pointing the down case at port 1 leaves the service's own
                    // config untouched for later passes.
                    var config = (JObject)service.Config.DeepClone();
                    if (answer == "down")
                    {
                        config["Common"]["GuardianHostAddress"] = "https://localhost:1"; // no Guardian server there
                    }
                    // The window gets the id index 1 and LoginBtn, plus CancelBtn in that case
                    // only, or else an empty argument.
                    var window = StartWindow(config, "guardianid", "1", "LoginBtn", answer == "CancelBtn" ? answer : "");
                    Assert.Equal("ids carol@example.com,carol2@example.com", Shown(window));
                    if (answer.StartsWith("AUTH"))
                    {
                        var answered = false; // once the request has reached the Guardian server
                        // The || short-circuit stops posting after the first accepted answer,
                        // while WaitFor keeps calling until the value is true.
                        WaitFor(() => answered = answered || guardian.Request("POST", "/phone/answer?userKey=carol2@example.com&status=" + answer) != null);
                    }
                    var shown = new List<string>();
                    // Every line up to exit is collected, so an extra box also fails the test.
                    for (var line = Shown(window); line != null; line = Shown(window))
                    {
                        shown.Add(line);
                    }
                    if (answer == "AUTHCOMPLETED")
                    {
                        var mfa = service.Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"carol\"}");
                        Assert.Equal("200|tokC|carol2@example.com", mfa["rcod"] + "|" + mfa["data"]["token"] + "|" + mfa["data"]["userKey"]);
                    }
                    var box = boxes.ContainsKey(answer) ? new[] { boxes[answer] } : new string[0];
                    // Each pass must end with the closing line, preceded by the box expected for
                    // that answer, if any.
                    Assert.Equal(box.Concat(new[] { "closed " }), shown);
                }
                Assert.Null(guardian.Request("POST", "/phone/answer?userKey=carol2@example.com&status=AUTHCOMPLETED")); // Cancel deleted it
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void AGuardianIdLoginThatTimesOutAfterAnApprovedOneAnswersOnlyTheTimeout()
        {
            var service = TestLocalServer.Start(Dir, guardian.Address);
            try
            {
                GServer.SetConfig(service.Config);
                var server = GServer.GetInstance();
                var answered = false; // once the request has reached the Guardian server
                // The answer is posted from a task while AuthUsingGuardianID waits for the phone.
                var phone = Task.Run(() => WaitFor(() => answered = answered || guardian.Request("POST", "/phone/answer?userKey=dave@example.com&status=AUTHCOMPLETED") != null));
                Assert.Equal("0", server.AuthUsingGuardianID("dave@example.com")["rtCode"].ToString());
                phone.Wait();
                // The second request is never answered. The earlier approval must not satisfy it,
                // so the result is the TIMEOUT status alone.
                Assert.Equal("{\"status\":\"TIMEOUT\"}", server.AuthUsingGuardianID("dave@example.com").ToString(Newtonsoft.Json.Formatting.None)); // 30 s unanswered
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void OtpTypingMovesBetweenTheBoxesAndYesChecksThatAllAreFilled()
        {
            var focus = new List<string>();
            var boxes = new List<string>();
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    // InvokeRequired is false only for forms created on this thread, so only this
                    // thread's message boxes are read and closed.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm" && !f.InvokeRequired).ToList())
                    {
                        boxes.Add(box.Text + "|" + Field<string>(box, "msgbox_text")); // Mono's MessageBox
                        box.Close();
                    }
                };
                timer.Start();
                var form = new OTPForm();
                // Typing starts once the form is shown, inside its message loop; the timer there
                // closes the boxes that the Yes clicks open, so each PerformClick returns.
                form.Shown += (sender, e) => Type(form, focus);
                Application.Run(form);
            });
            thread.Start();
            // The No click at the end of Type closes the form and ends Application.Run; 60 s
            // bounds a hang.
            Assert.True(thread.Join(60000));
            // Each digit moves focus one box on (OTP0 to OTP5), Left moves back to OTP4, and the
            // digit typed into OTP5 moves focus to Yes.
            Assert.Equal(new[] { "OTP1", "OTP2", "OTP3", "OTP4", "OTP5", "OTP4", "btnYes" }, focus);
            Assert.Equal(new[] { "Final Check|There is one value is not a number\nPlease check again", "Final Check|All number, CONGRATS" }, boxes);
        }

        // Types into the boxes as the keyboard does, and answers Yes with one box empty, then with all six filled, then No.
        private static void Type(Form form, List<string> focus)
        {
            // The protected key handlers are called by reflection on the focused control, as real
            // key presses would raise them.
            var type = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            var press = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            Field<TextBox>(form, "OTP0").Focus();
            foreach (var key in "12345")
            {
                type.Invoke(form.ActiveControl, new object[] { new KeyPressEventArgs(key) });
                focus.Add(form.ActiveControl.Name);
            }
            press.Invoke(form.ActiveControl, new object[] { new KeyEventArgs(Keys.Left) });
            focus.Add(form.ActiveControl.Name);
            // First Yes: OTP5 is still empty, which gives the not-a-number box.
            Field<Button>(form, "btnYes").PerformClick();
            Field<TextBox>(form, "OTP5").Focus();
            type.Invoke(form.ActiveControl, new object[] { new KeyPressEventArgs('x') }); // not a digit: stays
            type.Invoke(form.ActiveControl, new object[] { new KeyPressEventArgs('6') });
            focus.Add(form.ActiveControl.Name);
            // Second Yes, with all six boxes filled, gives the congratulations box; No then closes
            // the form.
            Field<Button>(form, "btnYes").PerformClick();
            Field<Button>(form, "btnNo").PerformClick();
        }

        [Fact]
        public void TheErrorBoxExplainsTheRtCodeInEnglishOrKorean()
        {
            var texts = new List<string>();
            foreach (var culture in new[] { "en-US", "ko-KR" })
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                foreach (var rtCode in new[] { "2001", "9999" })
                {
                    using (var box = new MessageBoxForm())
                    {
                        // 2001 has its own text, while 9999 has none and falls back to the default
                        // text with {%ecod} replaced by the code.
                        box.SetRtCodeErrorMessage(rtCode);
                        texts.Add(Field<Label>(box, "FormTitle").Text + "|" + Field<Label>(box, "InfoContx").Text);
                    }
                }
            }
            // Reset so later tests on this thread do not run with the Korean culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal(new[]
            {
                EN.ErrorFailed + "|" + CodeEN.Error2001, EN.ErrorFailed + "|" + CodeEN.ErrorDefault.Replace("{%ecod}", "9999"),
                KR.ErrorFailed + "|" + CodeKR.Error2001, KR.ErrorFailed + "|" + CodeKR.ErrorDefault.Replace("{%ecod}", "9999")
            }, texts);
        }

        [Fact]
        public void AnExceptionStartsTheCrashReporter()
        {
            Install();
            var config = TestLocalServer.WriteConfig(Dir);
            // A timeout that is not a number makes GuardianMFA fail when started with 2001.
            config["MFAUtils"]["Basic"]["QRAuthTimeout"] = "soon";
            File.WriteAllText(Path.Combine(Dir, "config.json"), config.ToString());
            var mfa = Process.Start(new ProcessStartInfo("mono", "GuardianMFA.exe 2001") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardError = true });
            // A crash reporter must start for mfautils; once found it is killed so it does not
            // stay open.
            WaitForProcess("GuardianCrashReporter.exe mfautils", mfa.Id).Kill();
            Assert.True(mfa.WaitForExit(20000));
            // GuardianMFA itself must end within 20 s with a non-zero exit code.
            Assert.NotEqual(0, mfa.ExitCode);
        }
    }
}
