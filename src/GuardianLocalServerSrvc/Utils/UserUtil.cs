/*
 * Keeps the local account store in memory and saves it, encrypted, to one file after every change.
 * UserUtilN works on three tables: guardian IDs keyed by their upper-case form with the original
 * spelling kept as WrittenGuardianID, accounts keyed by domain and user ID with a display name and
 * token, and link rows joining the two. InitAndSyncDB must run first; it loads the file, creates
 * it, or migrates an older single-table store read through UserUtil. Password logins are checked
 * against a Windows principal context, and failures are reported through shared Server flags and a
 * message on a NetMQ request socket.
 */
using NetMQ;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.DirectoryServices.AccountManagement;
using GuardianUpdateChecker;
using System.IO;
using System.Text;
using static GuardianLocalServerSrvc.Utils.LoggingUtils;

namespace GuardianLocalServerSrvc.Utils
{
    /// <summary>
    /// Static store whose methods all read or write the shared ds field, which stays null until
    /// InitAndSyncDB runs; each write is followed by AES256.EncryptDataSetNN, which saves the whole
    /// set to dSPath.
    /// </summary>
    class UserUtilN
    {
        private static GuardianDS dsOld = null;
        private static GuardianDSNN ds = null;
        private static String dSPath = "";

        public static JArray GetRelevantGuardianID(string domain, string userId)
        {
            // Single quotes are doubled to keep the DataTable filter literal intact, e.g. O'Neil
            // becomes 'O''Neil'. Each matching link row is mapped to the ID as first written, so
            // abc123 stored under ABC123 comes back as abc123.
            var query = ds.TB_GuardianAcc.Select("FK_Domain = '" + domain.Replace("'", "''") + "' AND FK_UserID = '" + userId.Replace("'", "''") + "'");
            JArray guardianIdList = new JArray();
            foreach(var acc in query)
            {
                var guardianId = ds.TB_GuardianId.FindByGuardianID(acc["FK_GuardianID"].ToString()).WrittenGuardianID;
                guardianIdList.Add(guardianId);
            }
            return guardianIdList;
        }

        public static GuardianDSNN.TB_GuardianAccRow GetGuardianAccRow(string domain, string userId, string guardianId)
        {
            // Only the guardian ID is upper-cased to match its stored key; domain and user ID are
            // passed as given.
            return ds.TB_GuardianAcc.FindByFK_GuardianIDFK_DomainFK_UserID(guardianId.ToUpper(), domain, userId);
        }
        public static GuardianDSNN.TB_AccountRow GetAccountRow(string domain, string userId)
        {
            return ds.TB_Account.FindByDomainUserID(domain, userId);
        }
        public static GuardianDSNN.TB_GuardianIdRow GetGuardianRow(string guardianId)
        {
            return ds.TB_GuardianId.FindByGuardianID(guardianId.ToUpper());
        }

        /// <summary>
        /// Copies every row of the old store into the three new tables, reusing guardian ID and
        /// account rows that already exist, so when an account repeats, the display name and token
        /// of its first row are kept. The file is rewritten after each row, so the rows copied so
        /// far are already saved if a later one fails.
        /// </summary>
        private static void SyncOldDB()
        {
            // Takes the set loaded by UserUtil.TestDB; null means nothing was loaded.
            dsOld = UserUtil.GetDatabase();
            if(dsOld == null)
            {
                return;
            }

            foreach (GuardianDS.AccountRow row in dsOld.Account)
            {
                string domain = row["Domain"].ToString();
                string userId = row["UserID"].ToString();
                string displayName = row["DisplayName"].ToString();
                string guardianId = row["GuardianID"].ToString();
                string token = row["Token"].ToString();

                GuardianDSNN.TB_GuardianIdRow GuardianIdRow = ds.TB_GuardianId.FindByGuardianID(guardianId.ToUpper());
                if (GuardianIdRow == null)
                {
                    GuardianIdRow = ds.TB_GuardianId.AddTB_GuardianIdRow(guardianId.ToUpper(), guardianId);
                }

                GuardianDSNN.TB_AccountRow AccountRow = ds.TB_Account.FindByDomainUserID(domain, userId);
                if (AccountRow == null)
                {
                    AccountRow = ds.TB_Account.AddTB_AccountRow(domain, userId, displayName, token);
                }

                if(AccountRow != null && GuardianIdRow != null)
                {
                    ds.TB_GuardianAcc.AddTB_GuardianAccRow(GuardianIdRow, domain, userId);
                    AES256.EncryptDataSetNN(ds, dSPath);
                    DebugOnBoth("User Added from synchronization", LogLevel.INFO);
                    DebugOnBoth("User added:\nDomain: " + domain + " User Id : " + userId + " Display Name : " + displayName + " Guardian Id " + guardianId, LogLevel.DEBUG);
                }
            }
        }

        public static void InitAndSyncDB(string dSPath)
        {
            UserUtilN.dSPath = dSPath;
            DebugOnBoth("Check the Existing DSPath", LogLevel.DEBUG);
            // An absent or zero-length file starts an empty store; File.Create makes the file, and
            // nothing is written into it until the first change.
            if (! File.Exists(UserUtilN.dSPath) || File.ReadAllBytes(dSPath).Length < 1)
            {
                File.Create(UserUtilN.dSPath).Close();
                DebugOnBoth("Created new file on : " + UserUtilN.dSPath,LogLevel.DEBUG);
                ds = new GuardianDSNN();
            }
            else
            {
                DebugOnBoth("Created already exist on : " + UserUtilN.dSPath, LogLevel.DEBUG);
                // TestDB decrypts the file in the old format and returns true only when its
                // Account table has rows; those rows are migrated into a fresh store, which
                // SyncOldDB saves in the new format.
                if (UserUtil.TestDB(dSPath))//if old db
                {
                    DebugOnBoth("Old DB detected, preparing to Synchronize", LogLevel.INFO);
                    ds = new GuardianDSNN();
                    //migrate
                    SyncOldDB();          
                }
                else
                {
                    DebugOnBoth("Current DB is good, no need to Synchronize", LogLevel.INFO);
                    ds = AES256.DecryptDataSetNN(UserUtilN.dSPath);
                }
            }
        }

        /// <summary>
        /// Needs domain, userId, displayName, guardianId and token in req; a missing key makes the
        /// indexer return null and ToString throw.
        /// </summary>
        public static BaseResult AddUser(JObject req)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();
            string displayName = req["displayName"].ToString();
            string guardianId = req["guardianId"].ToString();
            string token = req["token"].ToString();

            // A link that already exists for this guardian ID, domain and user ID is rejected
            // before any row is created.
            if(ds.TB_GuardianAcc.FindByFK_GuardianIDFK_DomainFK_UserID(guardianId.ToUpper(), domain, userId) != null)
            {
                return new BaseResult()
                {
                    rcod = ErrorCode.ACCOUNT_DUPLICATE,
                    data = null
                };
            }

            GuardianDSNN.TB_GuardianIdRow GuardianIdRow = ds.TB_GuardianId.FindByGuardianID(guardianId.ToUpper());
            if(GuardianIdRow == null)
            {
                GuardianIdRow = ds.TB_GuardianId.AddTB_GuardianIdRow(guardianId.ToUpper(), guardianId);
            }

            // An existing account keeps its stored display name and token, and the values in req
            // are used only for a new account; this lets one account gain a second guardian ID
            // without changing its details.
            GuardianDSNN.TB_AccountRow AccountRow = ds.TB_Account.FindByDomainUserID(domain, userId);
            if (AccountRow == null)
            {
                AccountRow = ds.TB_Account.AddTB_AccountRow(domain, userId, displayName, token);
            }

            if(AccountRow != null && GuardianIdRow != null)
            {
                ds.TB_GuardianAcc.AddTB_GuardianAccRow(GuardianIdRow, domain, userId);
                AES256.EncryptDataSetNN(ds, dSPath);
                DebugOnBoth("User Added", LogLevel.INFO);
                DebugOnBoth("User added:\nDomain: " + domain + " User Id : " + userId + " Display Name : " + displayName + " Guardian Id " + guardianId, LogLevel.DEBUG);
                return new BaseResult()
                {
                    rcod = ErrorCode.SUCCESS,
                    data = null
                };
            }
            return new BaseResult()
            {
                rcod = ErrorCode.ACCOUNT_ADD_FAILED,
                data = null
            };
        }

        /// <summary>
        /// Removes one link, then drops the account and the guardian ID when no remaining link
        /// points at them. The link is removed first so the counts below no longer include it; e.g.
        /// an account linked to IDs A and B keeps its row after A is deleted, while A's ID row goes
        /// if no other account uses it.
        /// </summary>
        public static BaseResult DelUser(JObject req)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();
            string guardianId = req["guardianId"].ToString();

            var guardianAcc = ds.TB_GuardianAcc.FindByFK_GuardianIDFK_DomainFK_UserID(guardianId.ToUpper(), domain, userId);
            if (guardianAcc != null)
            {
                ds.TB_GuardianAcc.RemoveTB_GuardianAccRow(guardianAcc);


                var checkAccCountRow = ds.TB_GuardianAcc.Select("FK_Domain = '" + domain.Replace("'", "''") + "' AND FK_UserID = '" + userId.Replace("'", "''") + "'");

                if(checkAccCountRow.Length == 0)
                {
                    var guardianAccount = ds.TB_Account.FindByDomainUserID(domain, userId);
                    ds.TB_Account.RemoveTB_AccountRow(guardianAccount);
                    DebugOnBoth("Account: "+ domain + "-" + userId + " is no longer exist on TB_GuardianAcc", LogLevel.DEBUG);
                }
                var testGuardian = ds.TB_GuardianAcc.Select("FK_GuardianID = '" + guardianId.ToUpper().Replace("'", "''") + "'");

                if(testGuardian.Length == 0)
                {
                    var guardianInfo = ds.TB_GuardianId.FindByGuardianID(guardianId.ToUpper());
                    ds.TB_GuardianId.RemoveTB_GuardianIdRow(guardianInfo);
                    DebugOnBoth("Account: "+ guardianId + " is no longer exist on TB_GuardianId", LogLevel.DEBUG);
                }

                AES256.EncryptDataSetNN(ds, dSPath);
                DebugOnBoth("User deleted" + userId, LogLevel.INFO);
                DebugOnBoth("User deleted on:\n Domain: " + domain + " User Id : " + userId, LogLevel.DEBUG);
                return new BaseResult()
                {
                    rcod = ErrorCode.SUCCESS,
                    data = null
                };
            }

            DebugOnBoth("Failed to delete user", LogLevel.ERROR);
            return new BaseResult()
            {
                rcod = ErrorCode.InvalidRequestData,
                data = null
            };
        }

        /// <summary>
        /// Changes only the display name and token of an existing account; link rows and guardian
        /// IDs are untouched, and a successful edit clears Server.MustChangePwdUsingManager.
        /// </summary>
        public static BaseResult EditUser(JObject req)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();
            string displayName = req["displayName"].ToString();
            string token = req["token"].ToString();

            var guardianAccount = ds.TB_Account.FindByDomainUserID(domain, userId);

            if(guardianAccount != null)
            {
                guardianAccount.Domain = domain;
                guardianAccount.UserID = userId;
                guardianAccount.DisplayName = displayName;
                guardianAccount.Token = token;
                AES256.EncryptDataSetNN(ds, dSPath);
                DebugOnBoth("User updated", LogLevel.INFO);
                DebugOnBoth("User updated:\nDomain: " + domain + " User Id : " + userId + " Display Name : " + displayName, LogLevel.DEBUG);
                Server.MustChangePwdUsingManager = false;
                return new BaseResult()
                {
                    rcod = ErrorCode.SUCCESS,
                    data = null
                };
            }

            DebugOnBoth("Failed to edit user", LogLevel.ERROR);
            return new BaseResult()
            {
                rcod = ErrorCode.InvalidRequestData,
                data = null
            };
        }

        /// <summary>
        /// Lists every stored guardian ID in its original spelling, plus the last signed-in user
        /// name, as {"guardianId":[{"GuardianID":"abc123"}],"remmeberUser":{"name":...}}.
        /// </summary>
        public static JObject GetGuardianIDList(JObject req)
        {
            var guardianAccList = ds.TB_GuardianId.Select();
            JArray guardianId = new JArray();

            foreach (var acc in guardianAccList)
            {
                JObject g = new JObject()
                {
                    ["GuardianID"] = acc["WrittenGuardianID"].ToString()
                };
                guardianId.Add(g);
            }

            JObject responseData = new JObject();
            responseData.Add("guardianId", JArray.FromObject(guardianId));
            responseData["remmeberUser"] = JObject.Parse("{\"name\":\"" + Server.Last_signed_username + "\"}");
            return responseData;
        }

        /// <summary>
        /// With a guardianId key, returns the accounts linked to that ID, each with its GuardianID;
        /// without one, returns every account once with no GuardianID field. Both shapes are
        /// {"users":[...]}, and each entry carries the stored token.
        /// </summary>
        public static JObject GetRelatedUsers(JObject req)
        {
            var guardianId = req.ContainsKey("guardianId") ? req["guardianId"].ToString() : null;
            JArray users = new JArray();
            JObject userDetails = new JObject();
            if (guardianId != null)
            {
                var userAcc = ds.TB_GuardianAcc.Select("FK_GuardianID = '" + guardianId.ToUpper().Replace("'", "''") + "'");
                foreach (var acc in userAcc)
                {
                    var userSchema = ds.TB_Account.FindByDomainUserID(acc["FK_Domain"].ToString(), acc["FK_UserID"].ToString());
                    var guardianSchema = ds.TB_GuardianId.FindByGuardianID(acc["FK_GuardianID"].ToString());
                    JObject u = new JObject()
                    {
                        ["Domain"] = userSchema["Domain"].ToString(),
                        ["UserID"] = userSchema["UserID"].ToString(),
                        ["DisplayName"] = userSchema["DisplayName"].ToString(),
                        ["Token"] = userSchema["Token"].ToString(),
                        ["GuardianID"] = guardianSchema["WrittenGuardianID"].ToString()
                    };
                    users.Add(u);
                }
                userDetails = new JObject()
                {
                    {"users", JArray.FromObject(users) }
                };
            }
            else
            {
                var userAcc = ds.TB_Account.Select();
                foreach (var acc in userAcc)
                {
                    JObject u = new JObject()
                    {
                        ["Domain"] = acc["Domain"].ToString(),
                        ["UserID"] = acc["UserID"].ToString(),
                        ["DisplayName"] = acc["DisplayName"].ToString(),
                        ["Token"] = acc["Token"].ToString(),
                    };
                    users.Add(u);
                }
                userDetails = new JObject()
                {
                    {"users", JArray.FromObject(users) }
                };
            }
            return userDetails;
        }

        /// <summary>
        /// Walks link rows rather than accounts, so an account linked to two guardian IDs appears
        /// twice, once per ID.
        /// </summary>
        public static JObject GetAllUsers()
        {
            JArray users = new JArray();
            JObject userDetails = new JObject();
            var userAcc = ds.TB_GuardianAcc.Select();

            foreach (var acc in userAcc)
            {
                var userSchema = ds.TB_Account.FindByDomainUserID(acc["FK_Domain"].ToString(), acc["FK_UserID"].ToString());
                var guardianSchema = ds.TB_GuardianId.FindByGuardianID(acc["FK_GuardianID"].ToString());
                JObject u = new JObject()
                {
                    ["Domain"] = userSchema["Domain"].ToString(),
                    ["UserID"] = userSchema["UserID"].ToString(),
                    ["DisplayName"] = userSchema["DisplayName"].ToString(),
                    ["Token"] = userSchema["Token"].ToString(),
                    ["GuardianID"] = guardianSchema["WrittenGuardianID"].ToString()
                };
                users.Add(u);
            }
            userDetails = new JObject()
            {
                {"users", JArray.FromObject(users) }
            };
            return userDetails;
        }

        /// <summary>
        /// Decrypts the stored token with domain and userId, validates it, and on success writes
        /// the token back to the account and returns req as data. An empty decryption result, a
        /// failed validation and a missing account each set MustChangePwdUsingManager and
        /// FailedUsername, send the user ID to GuardianUpdateChecker and return InvalidRequestData.
        /// </summary>
        public static BaseResult PasswordLoginAttempt(JObject req, NetMQ.Sockets.RequestSocket reqSocket)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();
            string displayName = "";
            string guardianId = req["guardianId"].ToString();
            string token = req["token"].ToString();

            // With a machine context the domain value is used as the machine name, so credentials
            // are checked against that machine's local accounts.
            ContextType type =  ContextType.Machine;

           string decryptedToken = AES256.Decrypt(domain, userId, token);
            // StillCheckingPwd stays true only while the password is being checked; both the
            // empty-token path and the path after VerifyUser reset it before returning.
            Server.StillCheckingPwd = true;
            if (decryptedToken == "")
            {
                Server.StillCheckingPwd = false;
                Server.MustChangePwdUsingManager = true;
                Server.FailedUsername = userId;
                TellUpdateChecker(new JObject() { { "userId", userId } }, reqSocket);
                return new BaseResult()
                {
                    rcod = ErrorCode.InvalidRequestData,
                    data = null
                };
            }
            UserPrincipal user = VerifyUser(type, domain, userId, decryptedToken);
            Server.StillCheckingPwd = false;
            if (user != null)
            {
                var guardianAccount = ds.TB_Account.FindByDomainUserID(domain, userId);

                if (guardianAccount != null)
                {
                    guardianAccount.Domain = domain;
                    guardianAccount.UserID = userId;
                    displayName = guardianAccount.DisplayName;
                    // The token is stored in the encrypted form it arrived in, and the display
                    // name comes from the store, not from req.
                    guardianAccount.Token = token;
                    AES256.EncryptDataSetNN(ds, dSPath);
                    DebugOnBoth("User Force updated", LogLevel.INFO);
                    DebugOnBoth("User added:\nDomain: " + domain + " User Id: " + userId + " Display Name: " + displayName + " Guardian Id " + guardianId, LogLevel.DEBUG);
                    Server.MustChangePwdUsingManager = false;
                    return new BaseResult()
                    {
                        rcod = ErrorCode.SUCCESS,
                        data = req
                    };
                }
                else
                {
                    Server.MustChangePwdUsingManager = true;
                    Server.FailedUsername = userId;
                    TellUpdateChecker(new JObject() { { "userId", userId } }, reqSocket);
                    DebugOnBoth("Failed to update the user", LogLevel.ERROR);
                    return new BaseResult()
                    {
                        rcod = ErrorCode.InvalidRequestData,
                        data = null
                    };
                }
            }
            else
            {
                Server.MustChangePwdUsingManager = true;
                Server.FailedUsername = userId;
                TellUpdateChecker(new JObject() { { "userId", userId } }, reqSocket);
                return new BaseResult()
                {
                    rcod = ErrorCode.InvalidRequestData,
                    data = null
                };
            }
        }

        /// <summary>
        /// Wraps the data in a BaseResult with rcod SUCCESS and sends it as one UTF-8 frame. Only a
        /// send is made: a NetMQ request socket alternates send and receive, so the reply has to be
        /// read elsewhere before this socket can send again.
        /// </summary>
        private static void TellUpdateChecker(JObject data, NetMQ.Sockets.RequestSocket reqSocket)
        {
            JObject responseBase = JObject.FromObject(new BaseResult()
            {
                rcod = ErrorCode.SUCCESS,
                data = data
            });
            string json = responseBase.ToString();
            Console.WriteLine("RES => [" + json + "]");

            DebugOnBoth("Send Result To Local GuardianUpdateChecker => \n[" + json + "]", LogLevel.DEBUG);
            reqSocket.SendFrame(Encoding.UTF8.GetBytes(json));
            
            DebugOnBoth("data sent to GuardianUpdateChecker", LogLevel.INFO);

        }

        private static UserPrincipal VerifyUser(System.DirectoryServices.AccountManagement.ContextType type, string domain, string user, string password)
        {
            UserPrincipal p = null;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(type, domain))
                {
                    // The lookup runs before validation, so p is already set if
                    // ValidateCredentials throws; it is null when no account with that name is
                    // found.
                    p = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, user);
                    if (pc.ValidateCredentials(user, password) == true)
                    {
                        return p;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch(PrincipalOperationException ex)
            {
                // An error whose low 16 bits equal 1327 is treated as success and returns the
                // principal found before the exception; any other principal error is logged and
                // yields null.
                if((ex.ErrorCode & 0xFFFF) == 1327)
                {
                    return p;
                }
                else
                {
                    DebugOnBoth(ex.Message, LogLevel.ERROR);
                    DebugLogOnly(ex.StackTrace, LogLevel.ERROR);
                    return null;
                }
            }
            catch (Exception ex)
            {

                DebugOnBoth(ex.Message, LogLevel.ERROR);
                DebugLogOnly(ex.StackTrace, LogLevel.ERROR);
                return null;
            }
        }

    }
    /// <summary>
    /// Reads the older store format for migration. TestDB decrypts the file at path into the shared
    /// ds field and reports whether it has any Account rows. GetDatabase returns that same set, or
    /// null before TestDB has run.
    /// </summary>
    class UserUtil
    {
        private static GuardianDS ds = null;
        private static String DSPath = "";

        public static Boolean TestDB(string path)
        {
            DSPath = path;
            ds = AES256.DecryptDataSet(DSPath);
            if (ds.Account.Count > 0)
            {
                return true;
            }
            return false;
        }
        public static GuardianDS GetDatabase()
        {
            return ds;
        }

    }
}
