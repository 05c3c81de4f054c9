/*
 * Tests the local server from outside, as its callers use it: each test starts a server on fresh
 * ports in its own folder, sends JSON requests over a NetMQ request socket and checks the reply's
 * rcod and data. Requests go through the Ask and User helpers to the server that Start last
 * created. Each test stops its server in a finally block, so a failed assertion does not leave the
 * socket loop running for the next test. The last test runs the real service executable under
 * mono-service and checks that the data file survives a restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GuardianLocalServerSrvc;
using GuardianLocalServerSrvc.Utils;
using GuardianUpdateChecker;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using ErrorCode = GuardianLocalServerSrvc.ErrorCode;

namespace GuardianTests
{
    // The local server as its callers (provider, manager, GuardianMFA, update checker) reach it: JSON over NetMQ.
    public class LocalServerTests : InstallFolderTest
    {
        /// <summary>
        /// Set by Start, so Ask always talks to the most recently started server.
        /// </summary>
        private TestLocalServer service;
        private readonly string dataFile;

        public LocalServerTests()
        {
            // On Unix a leading backslash is not a separator, so Path.Combine does not treat the
            // second part as rooted and the file stays inside Dir.
            dataFile = Path.Combine(Dir, "\\guardian.dat"); // Environment.SystemDirectory + "\\guardian.dat" on Mono
        }

        private TestLocalServer Start()
        {
            return service = TestLocalServer.Start(Dir);
        }

        private JObject Ask(string request)
        {
            return service.Ask(request);
        }

        private static string User(string userId, string guardianId, string token = "tok", string path = "/addUser")
        {
            return TestLocalServer.User(userId, guardianId, token, path);
        }

        [Fact]
        public void AccountsAreAddedEditedListedAndDeleted()
        {
            var service = Start();
            try
            {
                // The guardian ids differ only in case, yet the same user is refused as a
                // duplicate, so the comparison ignores case. A different guardian id for the same
                // user, or the same guardian id for another user, is accepted.
                Assert.Equal(0, (int)Ask(User("alice", "Alice@Example.com"))["rcod"]);
                Assert.Equal((int)ErrorCode.ACCOUNT_DUPLICATE, (int)Ask(User("alice", "alice@example.com"))["rcod"]);
                Assert.Equal(0, (int)Ask(User("alice", "second@example.com"))["rcod"]);
                Assert.Equal(0, (int)Ask(User("bob", "second@example.com"))["rcod"]);
                // An edit with an empty guardian id is expected to replace the token: the row read
                // back below carries tok2.
                Assert.Equal(0, (int)Ask(User("alice", "", "tok2", "/edtUser"))["rcod"]);

                // The account holds two user ids and two guardian ids over three rows; /users and
                // /guardianId give two entries each, /usersAll all three rows.
                Assert.Equal(2, Ask("{\"path\":\"/users\"}")["data"]["users"].Count());
                var byId = Ask("{\"path\":\"/users\",\"guardianId\":\"ALICE@example.com\"}")["data"]["users"];
                Assert.Equal("alice|tok2|Alice@Example.com", byId[0]["UserID"] + "|" + byId[0]["Token"] + "|" + byId[0]["GuardianID"]);
                Assert.Single(byId);
                Assert.Equal(3, Ask("{\"path\":\"/usersAll\"}")["data"]["users"].Count());
                Assert.Equal(2, Ask("{\"path\":\"/guardianId\"}")["data"]["guardianId"].Count());

                // Deleting an account that does not exist is refused as invalid request data.
                Assert.Equal((int)ErrorCode.InvalidRequestData, (int)Ask(User("carol", "x@example.com", path: "/delUser"))["rcod"]);
                Assert.Equal(0, (int)Ask(User("alice", "Alice@Example.com", path: "/delUser"))["rcod"]);
                Assert.Equal(0, (int)Ask(User("alice", "second@example.com", path: "/delUser"))["rcod"]);
                var left = Ask("{\"path\":\"/usersAll\"}")["data"]["users"];
                Assert.Equal("bob", Assert.Single(left)["UserID"].ToString());
                // The remaining user is still stored, but its id cannot be found in the file's
                // text, which is read here as written to disk.
                Assert.DoesNotContain("bob", File.ReadAllText(dataFile));
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void AnOldFormatDataFileIsMigratedAtStart()
        {
            var old = new GuardianDS();
            old.Account.Rows.Add("PC1", "alice", "Alice", "Alice@Example.com", "tok");
            // Written with the NN variant, as an older server would have left it, before the
            // server starts and migrates it.
            AES256.EncryptDataSetNN(old, dataFile);

            var service = Start();
            try
            {
                var users = Ask("{\"path\":\"/usersAll\"}")["data"]["users"];
                Assert.Equal("PC1|alice|Alice|tok|Alice@Example.com", string.Join("|", ((JObject)Assert.Single(users)).Properties().Select(p => p.Value)));
                // After migration the old Account table is empty and the one row has moved to
                // TB_GuardianAcc.
                Assert.Equal(0, AES256.DecryptDataSet(dataFile).Account.Count);
                Assert.Single(AES256.DecryptDataSetNN(dataFile).TB_GuardianAcc);
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void PasswordLoginAttemptChecksTheWindowsPasswordAndTellsTheUpdateCheckerOnFailure()
        {
            // The account list that WINDOWS_ACCOUNTS points to stands in for the Windows password
            // check; the server reads it from this process's environment.
            WriteFile("accounts.txt", "alice:secret\n");
            Environment.SetEnvironmentVariable("WINDOWS_ACCOUNTS", Path.Combine(Dir, "accounts.txt"));
            // Each password gets a new server on new ports, because WriteConfig advances the port
            // pair by two, and all of them share the same data file.
            foreach (var password in new[] { "secret", "wrong", "" })
            {
                var service = Start();
                try
                {
                    // A ResponseSocket binds by default, so the test takes the update checker's
                    // place at the address the server sends its notices to.
                    using (var updateChecker = new ResponseSocket(service.UpdateCheckerAddress))
                    {
                        Ask(User("alice", "Alice@Example.com"));
                        // The password travels in the token field, encrypted with the domain and
                        // user id.
                        var reply = Ask(User("alice", "Alice@Example.com", AES256.Encrypt("PC1", "alice", password), "/passwordLoginAttempt"));
                        string told;
                        // On a correct password nothing should arrive, so this branch always
                        // spends the full two seconds waiting.
                        var wasTold = updateChecker.TryReceiveFrameString(TimeSpan.FromSeconds(2), out told);
                        if (password == "secret")
                        {
                            Assert.Equal(0, (int)reply["rcod"]);
                            Assert.False(wasTold);
                            // A successful login stores the display name sent with it, which User
                            // builds as the user id plus " name".
                            Assert.Equal("alice name", Ask("{\"path\":\"/usersAll\"}")["data"]["users"][0]["DisplayName"].ToString());
                            // Skips the failure checks; the finally block still stops the server.
                            continue;
                        }
                        Assert.Equal((int)ErrorCode.InvalidRequestData, (int)reply["rcod"]);
                        Assert.True(wasTold);
                        Assert.Equal("alice", JObject.Parse(told)["data"]["userId"].ToString());
                        var notice = Ask("{\"path\":\"/passwordChangedNotif\"}")["data"];
                        // The failed login also stays queryable: /passwordChangedNotif reports
                        // that a change is needed for that user.
                        Assert.Equal("True|alice", notice["changeNeeded"] + "|" + notice["userId"]);
                    }
                }
                finally
                {
                    service.StopService();
                }
            }
        }

        [Fact]
        public void MfaResultsAndGuardianIdListsAreHandedOutOnce()
        {
            var service = Start();
            try
            {
                Ask(User("alice", "Alice@Example.com", "tokA"));
                Ask(User("alice", "second@example.com", "tokA"));
                Ask(User("bob", "bob@example.com", "tokB"));

                var list = Ask("{\"path\":\"/reqAndAuthN\",\"domain\":\"PC1\",\"userId\":\"alice\"}");
                Assert.Equal(0, (int)list["rcod"]);
                // The guardian ids of one user come back in the order they were added, and the
                // other user's id is left out.
                Assert.Equal(new[] { "Alice@Example.com", "second@example.com" }, list["data"]["userKey"].Values<string>());
                Assert.Equal(list["data"].ToString(), Ask("{\"path\":\"/getNUsers\"}")["data"].ToString());
                // /getNUsers hands out the list that /reqAndAuthN prepared exactly once; a second
                // call gets AUTH_UNKNOWN.
                Assert.Equal((int)ErrorCode.AUTH_UNKNOWN, (int)Ask("{\"path\":\"/getNUsers\"}")["rcod"]);

                var result = new JObject { ["rtCode"] = 0, ["userKey"] = "second@example.com" };
                // The data field is a JSON string, not a nested object, hence result.ToString().
                Assert.Equal(0, (int)Ask(new JObject { ["path"] = "/reportMFAResult", ["data"] = result.ToString() }.ToString())["rcod"]);
                Assert.Equal((int)ErrorCode.AUTH_CANCELED, (int)Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"bob\"}")["rcod"]); // not bob's
                // The earlier query for the other user did not use up the result, so it is still
                // waiting here.
                var mfa = Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"alice\"}");
                Assert.Equal((int)ErrorCode.AUTH_SUCCESS, (int)mfa["rcod"]);
                // The token returned belongs to the account whose guardian id matches the reported
                // userKey.
                Assert.Equal("tokA|second@example.com", mfa["data"]["token"] + "|" + mfa["data"]["userKey"]);
                // A result read once is gone; the same query now gets AUTH_CANCELED.
                Assert.Equal((int)ErrorCode.AUTH_CANCELED, (int)Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"alice\"}")["rcod"]);

                result["rtCode"] = 2001;
                Ask(new JObject { ["path"] = "/reportMFAResult", ["data"] = result.ToString() }.ToString());
                // A nonzero rtCode is not reported as success.
                Assert.Equal((int)ErrorCode.AUTH_CANCELED, (int)Ask("{\"path\":\"/getMFAResultN\",\"domain\":\"PC1\",\"userId\":\"alice\"}")["rcod"]);
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void BadRequestsAreRefusedAndTheServerKeepsServing()
        {
            var service = Start();
            try
            {
                Assert.Equal((int)ErrorCode.InvalidRequestData, (int)Ask("{\"path\":\"/nope\"}")["rcod"]);
                Assert.Equal((int)ErrorCode.InvalidRequestData, (int)Ask("not json")["rcod"]);
                // A known path with its fields missing fails inside the handler, not at
                // validation.
                Assert.Equal((int)ErrorCode.InternalServerError, (int)Ask("{\"path\":\"/addUser\"}")["rcod"]);
                // A log line shaped like a request with nested JSON goes straight to the logger;
                // the request after it checks that the server still answers.
                LoggingUtils.DebugLogOnly("REQ => [[{\"path\":\"/usersAll\"},{\"path\":\"/users\"}]]", LoggingUtils.LogLevel.DEBUG); // logged as it is
                Assert.Equal(0, (int)Ask("{\"path\":\"/usersAll\"}")["rcod"]);
            }
            finally
            {
                service.StopService();
            }
        }

        [Fact]
        public void TheServiceRunsUnderMonoServiceAndKeepsAccountsAcrossARestart()
        {
            // Writes config.json with fresh ports into Dir, which mono-service makes the service's
            // working directory through -d.
            var config = TestLocalServer.WriteConfig(Dir);
            var lockFile = Path.Combine(Dir, "service.lock");
            Action start = () =>
            {
                // -l names the lock file the pid is read from; start waits only for the
                // mono-service command itself to return.
                var info = new ProcessStartInfo("mono-service", "-l:" + lockFile + " -d:" + Dir + " " + Path.Combine(BinDir, "GuardianLocalServerSrvc.exe")) { UseShellExecute = false };
                Process.Start(info).WaitForExit();
            };
            Action stop = () =>
            {
                var pid = int.Parse(File.ReadAllText(lockFile).Trim());
                Process.Start("kill", "-TERM " + pid).WaitForExit();
                // Up to 100 polls of 100 ms wait for the lock file to go and for no process whose
                // command line contains Dir to remain with that pid.
                for (int i = 0; i < 100 && (File.Exists(lockFile) || Pids(Dir, 0).Contains(pid)); i++)
                {
                    Thread.Sleep(100);
                }
                if (Pids(Dir, 0).Contains(pid))
                {
                    Process.Start("kill", "-KILL " + pid).WaitForExit(); // an OnStop that left its socket loop spinning
                }
            };

            start();
            try
            {
                Assert.Equal(0, (int)TestLocalServer.Ask(config, User("alice", "Alice@Example.com"))["rcod"]);
                stop();
                // A clean stop removes the lock file.
                Assert.False(File.Exists(lockFile));
                start();
                // The second service gets no requests beforehand, so the account can only come
                // from the data file in Dir.
                Assert.Equal("alice", TestLocalServer.Ask(config, "{\"path\":\"/usersAll\"}")["data"]["users"][0]["UserID"].ToString());
            }
            finally
            {
                stop();
            }
        }
    }
}
