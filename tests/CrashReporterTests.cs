/*
 * Tests the crash reporter's consent form, its upload window and the helpers behind them, which
 * pick each log folder's newest NLog files and take the last error message and stack trace out of
 * a log. Each test writes its logs into InstallFolderTest's install folder, and sent reports are
 * read back as files from its reports folder. One test switches the UI culture to Korean and back,
 * and another runs the built executable under Mono.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CrashReporter;
using CrashReporter.Resources.Localization;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Xunit;

namespace GuardianTests
{
    public class CrashReporterTests : InstallFolderTest
    {
        private const string ErrorLog =
            "2026-12-10 10:00:00.0000|INFO|1|Server - Bound\n" +
            "2026-12-10 10:00:01.0000|ERROR|4|Server - Object reference not set to an instance of an object\n" +
            "2026-12-10 10:00:01.0001|ERROR|4|Server -    at Server.AddUser(JObject data)\n" +
            "   at Server.Bind()\n";

        /// <summary>
        /// Runs once, before the class's first test, so every test shares this config and one App
        /// Center session with Crashes enabled.
        /// </summary>
        static CrashReporterTests()
        {
            InternalUtils.SetConfig(Config);
            AppCenter.Start("test-secret", typeof(Crashes));
            Crashes.SetEnabledAsync(true);
        }

        [Fact]
        public void SendAfterConsentReportsTheLastErrorOfTheComponentWithLogsEmailAndDescription()
        {
            // Two days of logs: the report must carry both files, though only the newer one holds
            // the error that becomes the exception text.
            WriteFile("Logs/LocalServer/GuardianLocalServer.2026-12-09.log", "2026-12-09 09:00:00.0000|INFO|1|Server - older\n");
            WriteFile("Logs/LocalServer/GuardianLocalServer.2026-12-10.log", ErrorLog);
            var form = new MainForm("localserver");
            form.Show();
            var send = Field<Button>(form, "btnSend");
            Assert.False(send.Enabled);
            Field<CheckBox>(form, "agreeSendChkBox").Checked = true;
            Assert.True(send.Enabled);
            Field<TextBox>(form, "EmailTextBox").Text = "user@example.com";
            Field<RichTextBox>(form, "userDescriptionRTBox").Text = "It crashed at logon";

            bool thanked = false;
            // send.PerformClick does not return until the upload window is gone. This timer ticks
            // every 200 ms inside that window's message loop, waits for the thanks label and then
            // clicks Exit.
            var watcher = new System.Windows.Forms.Timer { Interval = 200 };
            watcher.Tick += (s, e) =>
            {
                var upload = Application.OpenForms.OfType<SendReportForm>().FirstOrDefault();
                if (upload != null && Field<Label>(upload, "labelThanks").Visible)
                {
                    thanked = true;
                    Field<Button>(upload, "btnExit").PerformClick();
                }
            };
            watcher.Start();
            send.PerformClick();
            watcher.Stop();

            Assert.True(thanked);
            // Finishing the send also disposes the consent form.
            Assert.True(form.IsDisposed);
            var report = File.ReadAllText(Directory.GetFiles(Path.Combine(Dir, "reports")).Single());
            Assert.Contains("exception: System.Exception: Object reference not set to an instance of an object", report);
            Assert.Contains("GuardianLocalServer.2026-12-10.log", report);
            Assert.Contains("GuardianLocalServer.2026-12-09.log", report);
            Assert.Contains("user@example.com", report);
            Assert.Contains("It crashed at logon", report);
            // The stack trace lines after the error entry go out as a plain text attachment.
            Assert.Contains("attachment StackTrace.txt (text/plain, ", report);
            Assert.Contains("   at Server.Bind()", report);
        }

        [Fact]
        public void WithoutConsentNothingIsSent()
        {
            WriteFile("Logs/LocalServer/GuardianLocalServer.2026-12-10.log", ErrorLog);

            // Without consent nothing is uploaded, so the reports folder is never created.
            ExternalUtils.SendData(false, WindowsLogonComponent.LocalServer, "user@example.com", "");

            Assert.False(Directory.Exists(Path.Combine(Dir, "reports")));
        }

        [Fact]
        public void MfaUtilsReportsTheMessageAndStackTraceOfTheLastErrorInTheNewestMfaLog()
        {
            WriteFile("Logs/MFAUtils/GuardianMFA.2026-12-09.log", "2026-12-09 09:00:00.0000|ERROR|1|QRCodeForm - stale error\n");
            WriteFile("Logs/MFAUtils/GuardianMFA.2026-12-10.log",
                "2026-12-10 10:00:00.0000|ERROR|1|QRCodeForm - first error\n" + ErrorLog.Replace("Object reference", "QR socket"));

            var crash = InternalUtils.GetLastMessageInJObj(WindowsLogonComponent.MFAUtils);

            // The newer file wins. Its message is the text after the logger's " - " on the error
            // entry before the last one, and the trace is the last entry with its continuation
            // line plus one extra newline.
            Assert.Equal("QR socket not set to an instance of an object", crash["msg"].ToString());
            Assert.Equal("2026-12-10 10:00:01.0001|ERROR|4|Server -    at Server.AddUser(JObject data)\n   at Server.Bind()\n\n", crash["stackTrace"].ToString());

            WriteFile("Logs/MFAUtils/GuardianMFA.2026-12-11.log", "2026-12-11 10:00:00.0000|INFO|1|QRCodeForm - started\n2026-12-11 10:00:01.0000|ERROR|1|QRCodeForm - only error");
            crash = InternalUtils.GetLastMessageInJObj(WindowsLogonComponent.MFAUtils); // a single error entry, on the last line
            // Message and trace then both come from that one entry, and the trace gains a newline
            // that the file lacks.
            Assert.Equal("only error|2026-12-11 10:00:01.0000|ERROR|1|QRCodeForm - only error\n", crash["msg"] + "|" + crash["stackTrace"]);
        }

        [Fact]
        public void AttachesTheNewestTwoLogFilesOfEveryLogFolder()
        {
            // The files are written out of date order; if the pick went by write time, the 01 and
            // 09 files would be chosen instead of 09 and 10.
            foreach (var day in new[] { "2026-12-08", "2026-12-10", "2026-12-01", "2026-12-09" })
            {
                WriteFile("Logs/LocalServer/GuardianLocalServer." + day + ".log", day);
            }
            // A folder holding a single empty log still gives that one file.
            WriteFile("Logs/Updater/GuardianUpdater.2026-12-05.log", "");

            // Sorted here only so the comparison does not depend on the returned order.
            var files = InternalUtils.GetAllNLogFileNameDesc(2).Select(f => Path.GetFileName(f.ToString())).OrderBy(f => f);

            Assert.Equal(new[] { "GuardianLocalServer.2026-12-09.log", "GuardianLocalServer.2026-12-10.log", "GuardianUpdater.2026-12-05.log" }, files);
        }

        [Fact]
        public void KoreanCultureShowsKoreanText()
        {
            var culture = Thread.CurrentThread.CurrentUICulture;
            // Restored in finally, so later tests on this thread keep their culture.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("ko-KR");
            try
            {
                // Built with false, the upload window shows the no-internet text in its progress
                // label.
                using (var form = new MainForm("manager"))
                using (var upload = new SendReportForm(false))
                {
                    Assert.Equal(MainKR.Title + " - manager", form.Text);
                    Assert.Equal(MainKR.BtnSendLog, Field<Button>(form, "btnSend").Text);
                    Assert.Equal(UploadKR.UploadLabelNoInternet, Field<Label>(upload, "labelProgress").Text);
                    // Guards against the Korean resources holding the English text, which would
                    // let the checks above pass trivially.
                    Assert.NotEqual(MainEN.BtnSendLog, MainKR.BtnSendLog);
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        [Fact]
        public void StartupWindowClosesItself()
        {
            // Runs the built reporter under Mono from the build folder; with the startup argument
            // it must close on its own within 30 s and exit with code 0.
            var start = new ProcessStartInfo("mono", "GuardianCrashReporter.exe startup") { WorkingDirectory = BinDir, UseShellExecute = false };
            using (var process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void GenerateErrorRaisesTheTestCrash()
        {
            // Assert.Throws requires that exact type, so a subclass would fail the test.
            Assert.Throws<TestCrashException>(() => ExternalUtils.GenerateCrash());
        }
    }
}
