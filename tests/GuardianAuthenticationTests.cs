/*
 * Drives the local server's authentication requests through its socket loop against a separate
 * Guardian server process. GuardianStandIn starts that process once per test class as an xUnit
 * class fixture. It waits until the process has written its certificate, makes Mono trust it, and
 * then waits until the server answers. Tests act as the phone by posting answers and QR scans to
 * that server. Each test starts a TestLocalServer pointed at the fixture's address, sends JSON
 * with Ask and stops the service in finally, so a failed assertion does not leave it running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ErrorCode = GuardianLocalServerSrvc.ErrorCode;

namespace GuardianTests
{
    // The Guardian server stand-in (stubs/GuardianServer), its certificate trusted by Mono as `cert-sync --user` does.
    public sealed class GuardianStandIn : IDisposable
    {
        /// <summary>
        /// Each fixture picks a port from 51000 to 55999, since Next(5000) returns 0 to 4999.
        /// </summary>
        public readonly string Address = "https://localhost:" + (51000 + new Random().Next(5000));
        private readonly string folder = Path.Combine(Path.GetTempPath(), "guardian-server");
        private readonly Process process;

        public GuardianStandIn()
        {
            Directory.CreateDirectory(folder);
            var bin = new DirectoryInfo(InstallFolderTest.BinDir);
            // The server's build lies four folders above BinDir, under a folder named like
            // BinDir's parent, so both builds must use that same folder name.
            var server = Path.Combine(bin.Parent.Parent.Parent.Parent.FullName, "stubs", "GuardianServer", "bin", bin.Parent.Name, "net10.0", "GuardianServer.dll");
            var pem = Path.Combine(folder, "guardian-server.pem");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" --urls " + Address + " --CertificateFile \"" + pem + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits up to 300 × 100 ms, 30 s, for the server to write its certificate.
            for (int i = 0; i < 300 && !File.Exists(pem); i++)
            {
                Thread.Sleep(100);
            }
            for (int i = 0; i < 2; i++) // the first run may only replace an older localhost certificate in Mono's legacy store
            {
                Process.Start(new ProcessStartInfo("cert-sync", "--user \"" + pem + "\"") { UseShellExecute = false, RedirectStandardOutput = true }).WaitForExit();
            }
            // Then up to 10 s until GET / gets any answer, as Request gives null while the
            // connection is refused.
            for (int i = 0; i < 100 && Request("GET", "/") == null; i++)
            {
                Thread.Sleep(100);
            }
        }

        // A call as the phone app or a reachability check; null when refused or not found.
        public string Request(string method, string pathAndQuery)
        {
            try
            {
                var request = WebRequest.Create(Address + pathAndQuery);
                request.Method = method;
                request.ContentLength = 0;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    // String results come back quoted; trimming the quotes lets a returned channel
                    // key compare equal to the one from the local server.
                    return reader.ReadToEnd().Trim('"');
                }
            }
            catch (WebException)
            {
                // Refused connections and error statuses such as 404 both raise WebException, so
                // both give null.
                return null;
            }
        }

        public void Dispose()
        {
            // Ends the server when the fixture is disposed after the class's last test.
            process.Kill();
        }
    }

    // The local server's authentication jobs, through its socket loop, against the Guardian server stand-in.
    public class GuardianAuthenticationTests : InstallFolderTest, IClassFixture<GuardianStandIn>
    {
        private readonly GuardianStandIn guardian;
        private TestLocalServer service;

        public GuardianAuthenticationTests(GuardianStandIn guardian)
        {
            this.guardian = guardian;
        }

        private TestLocalServer Start(string guardianHost = null)
        {
            // Kept in the field so each test's finally can stop it; with no host given, the
            // fixture's address is used.
            return service = TestLocalServer.Start(Dir, guardianHost ?? guardian.Address);
        }

        private JObject Ask(JObject request)
        {
            return service.Ask(request.ToString());
        }

        private string Phone(string status, string channelKey)
        {
            return guardian.Request("POST", "/phone/answer?channelKey=" + channelKey + "&status=" + status);
        }

        [Fact]
        public void ManagerLoginWaitsForThePhoneAndRemembersTheName()
        {
            Start();
            try
            {
                // Each pass starts a new login. The null pass is never answered on the phone and
                // must end in a timeout.
                foreach (var answer in new[] { "AUTHCOMPLETED", "AUTHCANCELED", "AUTHFAILED", null })
                {
                    var login = Ask(new JObject { ["path"] = "/reqLogin", ["guardianId"] = "alice@example.com" });
                    Assert.Equal(0, (int)login["rcod"]);
                    var channelKey = login["data"]["data"]["channelKey"].ToString();
                    if (answer != null)
                    {
                        // The server answers with the channel key it recorded the answer for.
                        Assert.Equal(channelKey, Phone(answer, channelKey));
                    }
                    var started = DateTime.Now;
                    var checkedLogin = Ask(new JObject { ["path"] = "/chkLogin", ["guardianId"] = "alice@example.com", ["channelKey"] = channelKey, ["rememberMe"] = "true" });
                    var expected = answer == "AUTHCOMPLETED" ? ErrorCode.AUTH_SUCCESS : answer == "AUTHCANCELED" ? ErrorCode.AUTH_CANCELED
                        : answer == "AUTHFAILED" ? ErrorCode.AUTH_FAILED : ErrorCode.AUTH_TIMEOUT;
                    Assert.Equal((int)expected, (int)checkedLogin["rcod"]);
                    if (answer == null)
                    {
                        Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(6)); // WebsocketAuthTimeout
                    }
                    if (answer == "AUTHCOMPLETED")
                    {
                        // An approved login with rememberMe set makes /guardianId return the
                        // user's name under remmeberUser.
                        Assert.Equal("alice@example.com", Ask(new JObject { ["path"] = "/guardianId" })["data"]["remmeberUser"]["name"].ToString());
                    }
                }
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void LogonMfaWithOneGuardianIdAnswersWithTheAccountsToken()
        {
            Start();
            try
            {
                // Registers a local user mapped to the Guardian user key and token that a
                // successful MFA must return.
                Ask(JObject.Parse(TestLocalServer.User("bob", "Bob@Example.com", "tokB")));
                // The phone answer comes from another task because Ask on /reqAndAuthN waits for
                // the login to end. It is retried every 100 ms for up to 10 s, since the server
                // refuses the answer until the request has reached it.
                var phone = Task.Run(() =>
                {
                    for (int i = 0; i < 100 && guardian.Request("POST", "/phone/answer?userKey=Bob@Example.com&status=AUTHCOMPLETED") == null; i++)
                    {
                        Thread.Sleep(100);
                    }
                });
                var mfa = Ask(new JObject { ["path"] = "/reqAndAuthN", ["domain"] = "PC1", ["userId"] = "bob" });
                phone.Wait();
                Assert.Equal((int)ErrorCode.AUTH_SUCCESS, (int)mfa["rcod"]);
                // The user key comes back in its registered letter case.
                Assert.Equal("tokB|Bob@Example.com", mfa["data"]["token"] + "|" + mfa["data"]["userKey"]);

                var request = Ask(new JObject { ["path"] = "/reqAuthN", ["userKey"] = "Bob@Example.com" });
                Assert.Equal(0, (int)request["rcod"]);
                Assert.NotEmpty(request["data"]["data"]["channelKey"].ToString());
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void QrLoginIsApprovedOrCanceledOnThePhone()
        {
            Start();
            try
            {
                foreach (var answer in new[] { "AUTHCOMPLETED", "AUTHCANCELED", null })
                {
                    var qr = Ask(new JObject { ["path"] = "/QRGenerate" })["data"]["data"];
                    Assert.StartsWith("guardian://", qr["qrUrl"].ToString());
                    if (answer == null)
                    {
                        Assert.Equal((int)ErrorCode.AUTH_TIMEOUT, (int)Ask(new JObject { ["path"] = "/QRAuth", ["qrId"] = qr["qrId"] })["rcod"]); // never scanned
                        continue;
                    }
                    // Scanning as the user gives the channel key on which the phone's answer is
                    // then posted.
                    var channelKey = guardian.Request("POST", "/phone/scan?qrId=" + qr["qrId"] + "&userKey=alice@example.com");
                    Phone(answer, channelKey);
                    var auth = Ask(new JObject { ["path"] = "/QRAuth", ["qrId"] = qr["qrId"] });
                    var result = Ask(new JObject { ["path"] = "/getQRResult", ["channelKey"] = channelKey, ["userKey"] = "alice@example.com" });
                    var expected = answer == "AUTHCOMPLETED" ? ErrorCode.AUTH_SUCCESS : ErrorCode.AUTH_CANCELED;
                    // /QRAuth and /getQRResult must both report the phone's answer; they are
                    // joined into one string so a failure shows both codes.
                    Assert.Equal((int)expected + "|" + (int)expected, auth["rcod"] + "|" + result["rcod"]);
                }
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void WithoutTheGuardianServerTheRequestFailsAndTheServiceKeepsServing()
        {
            // No Guardian server answers on port 1, so every call to it fails.
            Start("https://localhost:1");
            try
            {
                Assert.Equal((int)ErrorCode.InternalServerError, (int)Ask(new JObject { ["path"] = "/reqAuthN", ["userKey"] = "bob@example.com" })["rcod"]);
                // /usersAll needs no Guardian server, and its 0 shows the loop still serves after
                // the failed request.
                Assert.Equal(0, (int)Ask(new JObject { ["path"] = "/usersAll" })["rcod"]);
            }
            finally
            {
                service.StopService();
            }
        }
    }
}
