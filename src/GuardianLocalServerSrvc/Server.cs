/*
 * Runs a local request/reply endpoint: each request frame is a JSON object whose "path" picks a
 * handler, and the handler's BaseResult goes back as one JSON reply frame. Handlers either query a
 * local account store or call the Guardian HTTP API and then wait on a STOMP websocket for the
 * user's answer on another device. SetConfig must run first because Bind, ConfigServer and every
 * handler read the static settings it fills. Bind then creates the sockets and derives the
 * websocket base URL, and RunRoutine registers the handlers and loops. globalMFAResult and
 * AbandonedUsers carry results from one request to a later one, so their handlers rely on being
 * called in order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static GuardianLocalServerSrvc.GuardianDSNN;
using GuardianLocalServerSrvc.Utils;
using Microsoft.AppCenter.Crashes;

using Newtonsoft.Json.Linq;
using NetMQ;
using NetMQ.Sockets;

namespace GuardianLocalServerSrvc
{
    internal class Server
    {
        /// <summary>
        /// Shape shared by every handler: it gets the whole parsed request, including its "path"
        /// field, and returns the result that RunRoutine serializes as the reply.
        /// </summary>
        private delegate BaseResult Callback(JObject data);

        /// <summary>
        /// Local data store path under the Windows system directory, handed to
        /// UserUtilN.InitAndSyncDB on each ConfigServer call.
        /// </summary>
        private static string dSPath = Environment.SystemDirectory + "\\guardian.dat";
        private static string guardianHost;
        private static string clientKey;
        private static string authPlatform;

        /// <summary>
        /// Address of the socket that receives the requests sent on reqSocket; reqSocket is created
        /// against it in ConfigServer and passed to UserUtilN.PasswordLoginAttempt.
        /// </summary>
        private static string updaterRespSocketAddr;
        private static RequestSocket reqSocket;

        /// <summary>
        /// Websocket base URL derived from guardianHost in ConfigServer; every StompWS call builds
        /// its URL from it.
        /// </summary>
        private static string guardianWebsocket;
        private static string localServerAddress;

        /// <summary>
        /// Last authentication result, shared between requests: QRAuthStomp and ReportMFAResult
        /// write it, and GetMFAResultN reads it and then empties it so that it is used once.
        /// </summary>
        private static JObject globalMFAResult = new JObject();

        /// <summary>
        /// Wait limits passed to WebsocketUtils.StompWS, socketTimeout for device-push logins and
        /// qrCodeTimeOut for QR logins, both parsed as integers from config.
        /// </summary>
        private static int socketTimeout;
        private static int qrCodeTimeOut;

        /// <summary>
        /// Reply side of the request/reply pair: each received frame must get exactly one reply
        /// before the next receive, which is why every path in RunRoutine sends something.
        /// </summary>
        private ResponseSocket socket = new ResponseSocket();
        /// <summary>
        /// Maps exact request paths to handlers; filled by RegCallbacks and looked up by
        /// RunRoutine.
        /// </summary>
        private Dictionary<string, Callback> callbacks = new Dictionary<string, Callback>();

        /// <summary>
        /// Set by ChkLogin to the Guardian id after a successful login with rememberMe, and to an
        /// empty string otherwise.
        /// </summary>
        public static string Last_signed_username { get; set; }
        /// <summary>
        /// Candidate user keys saved by ReqAndAuthN when one account maps to more than one Guardian
        /// id; GetNUsers hands them out once and then replaces them with an empty array.
        /// </summary>
        public static JArray AbandonedUsers { get; set; }
        /// <summary>
        /// These three are read by PasswordChangedNotif; within this class only the constructor
        /// writes one of them, resetting MustChangePwdUsingManager to false.
        /// </summary>
        public static bool MustChangePwdUsingManager { get; set; }
        public static string FailedUsername { get; set; }
        public static bool StillCheckingPwd { get; set; }


        /// <summary>
        /// Copies settings from the "Common" and "LocalServer.Basic" sections into the static
        /// fields and passes the whole object to WebsocketUtils. int.Parse throws on a timeout
        /// value that is not an integer, so a bad config fails here rather than at the first login.
        /// </summary>
        internal static void SetConfig(JObject configObj)
        {
            guardianHost = configObj["Common"]["GuardianHostAddress"].ToString();
            clientKey = configObj["Common"]["ClientKey"].ToString();
            authPlatform = configObj["Common"]["AuthPlatform"].ToString();
            localServerAddress = configObj["Common"]["LocalServerAddress"].ToString();
            updaterRespSocketAddr = configObj["LocalServer"]["Basic"]["UpdaterRespAddress"].ToString();
            socketTimeout = int.Parse(configObj["LocalServer"]["Basic"]["WebsocketAuthTimeout"].ToString());
            qrCodeTimeOut = int.Parse(configObj["LocalServer"]["Basic"]["QRAuthTimeout"].ToString());
            WebsocketUtils.SetConfig(configObj);
        }

        /// <summary>
        /// Single instance, created when the type is first used; the private constructor keeps
        /// callers on GetInstance.
        /// </summary>
        private static Server server = new Server();

        public static Server GetInstance()
        {
            return server;
        }

        private Server()
        {
            MustChangePwdUsingManager = false;
        }

        public void ConfigServer()
        {
            reqSocket = new RequestSocket(updaterRespSocketAddr);

            if (guardianHost.Contains("https"))
            {
                guardianWebsocket = guardianHost.Replace("https", "wss");
            }
            else if (guardianHost.Contains("http"))
            {
                guardianWebsocket = guardianHost.Replace("http", "ws");
            }
            else
            {
                guardianWebsocket = "ws://" + guardianHost;
            }

            UserUtilN.InitAndSyncDB(dSPath);
        }

        /// <summary>
        /// Unbinds and disposes the reply socket and disconnects and closes the request socket.
        /// Errors are logged and rethrown so the caller knows teardown failed.
        /// </summary>
        public void UnBind()
        {
            try
            {
                socket.Unbind(localServerAddress);
                reqSocket.Disconnect(updaterRespSocketAddr);
                socket.Dispose();
                reqSocket.Close();
                LoggingUtils.DebugOnBoth("socket is: " + socket.IsDisposed.ToString(), LoggingUtils.LogLevel.DEBUG);
                LoggingUtils.DebugOnBoth("Unbinded at: " + localServerAddress, LoggingUtils.LogLevel.DEBUG);
            }
            catch (Exception e)
            {
                LoggingUtils.DebugOnBoth("error on unbinding local server :" + e.Message, LoggingUtils.LogLevel.ERROR);
                LoggingUtils.DebugLogOnly(e.StackTrace, LoggingUtils.LogLevel.ERROR);
                throw;
            }
        }

        /// <summary>
        /// Runs ConfigServer, then throws away the current reply socket and binds a new one. A
        /// fresh socket is needed because a disposed NetMQ socket cannot be bound again after
        /// UnBind. Bind errors are logged and rethrown.
        /// </summary>
        public void Bind()
        {
            ConfigServer();
            try
            {
                socket.Dispose();
                socket = new ResponseSocket();
                socket.Bind(localServerAddress);

                LoggingUtils.DebugOnBoth("Local Server is Running on: " + localServerAddress, LoggingUtils.LogLevel.DEBUG);
                LoggingUtils.DebugOnBoth("Guardian Host API: " + guardianHost, LoggingUtils.LogLevel.DEBUG);
            }
            catch (Exception e)
            {
                LoggingUtils.DebugOnBoth("error on binding local server :" + e.Message, LoggingUtils.LogLevel.ERROR);
                LoggingUtils.DebugLogOnly(e.StackTrace, LoggingUtils.LogLevel.DEBUG);
                throw;
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this runs only after RunRoutine has cleared
        /// the map. Paths must match exactly, including case, because the default string comparer
        /// is used.
        /// </summary>
        private void RegCallbacks()
        {
            callbacks.Add("/guardianId", GuardianIdList);

            callbacks.Add("/users", Users);
            callbacks.Add("/usersAll", UsersAll);

            callbacks.Add("/reqAuthN", ReqAuthN);
            callbacks.Add("/reqAndAuthN", ReqAndAuthN);

            callbacks.Add("/reqLogin", ReqLogin);
            callbacks.Add("/chkLogin", ChkLogin);
            callbacks.Add("/addUser", AddUser);
            callbacks.Add("/delUser", DelUser);
            callbacks.Add("/edtUser", EdtUser);

            callbacks.Add("/passwordLoginAttempt", PasswordLoginAttempt);
            callbacks.Add("/passwordChangedNotif", PasswordChangedNotif);

            callbacks.Add("/QRGenerate", QRGenerate);
            callbacks.Add("/QRAuth", QRAuthStomp);
            callbacks.Add("/getQRResult", GetQRResult);

            callbacks.Add("/reportMFAResult", ReportMFAResult);
            callbacks.Add("/getNUsers", GetNUsers);
            callbacks.Add("/getMFAResultN", GetMFAResultN);
        }

        /// <summary>
        /// Asks Guardian for a new QR code with the client key and platform in the query string. It
        /// always reports SUCCESS, so the caller must read the Guardian result in data.
        /// </summary>
        private BaseResult QRGenerate(JObject req)
        {
            string path = "api/v3/qr/generate";
            string param = "";
            param += "?clientKey=" + clientKey;
            param += "&authPlatform=" + authPlatform;

            Console.WriteLine("Generate QR URL:" + path + param);
            JObject result = HttpUtils.GetGuardian(guardianHost + "/" + path + param);
            return new BaseResult()
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };
        }

        /// <summary>
        /// Waits on the QR websocket until a user scans the code or qrCodeTimeOut passes. If the
        /// message carries a userKey, it fetches the auth result with the channelKey from the same
        /// message. globalMFAResult is cleared first, so a run that gets no userKey ends as
        /// AUTH_TIMEOUT with null data instead of reusing an older result.
        /// </summary>
        private BaseResult QRAuthStomp(JObject req)
        {
            globalMFAResult = new JObject();
            string path = "?qrId=";
            path += WebUtility.UrlEncode(req["qrId"].ToString());
            string wsUrl = guardianWebsocket + "/ws/v3/app/qr/websocket";
            wsUrl += path;

            try
            {
                var stomp = WebsocketUtils.StompWS(wsUrl, qrCodeTimeOut);

                // A message without "userKey" skips the fetch and leaves globalMFAResult empty,
                // which the HasValues check below turns into AUTH_TIMEOUT.
                if (stomp.HasValues && stomp.ContainsKey("userKey"))
                {
                    path = "?clientKey=";
                    path += WebUtility.UrlEncode(clientKey);
                    path += "&userKey=";
                    path += WebUtility.UrlEncode(stomp["userKey"].ToString());
                    path += "&channelKey=";
                    path += WebUtility.UrlEncode(stomp["channelKey"].ToString());
                    var result = HttpUtils.GetGuardian(guardianHost + "/api/v3/auth" + path);

                    LoggingUtils.DebugLogOnly("Received Authentication Token: \n" + result.ToString(), LoggingUtils.LogLevel.DEBUG);
                    {
                        globalMFAResult = result;
                        // The user key from the websocket is stored with the result; GetMFAResultN
                        // later uses it to find the matching local account.
                        globalMFAResult["userKey"] = stomp["userKey"].ToString();
                        LoggingUtils.DebugLogOnly("success qr auth" + globalMFAResult?.ToString(), LoggingUtils.LogLevel.DEBUG);
                        LoggingUtils.DebugLogOnly("-------------------------------------------------------", LoggingUtils.LogLevel.DEBUG);
                        LoggingUtils.DebugLogOnly("---------QR Authentication Process Finished------------", LoggingUtils.LogLevel.DEBUG);
                        LoggingUtils.DebugLogOnly("-------------------------------------------------------", LoggingUtils.LogLevel.DEBUG);
                    }


                    // A non-zero rtCode is classified by the websocket status text, compared
                    // without regard to case. Any status other than the three handled here is
                    // reported as AUTH_TIMEOUT.
                    if (globalMFAResult["rtCode"].ToString() != "0")
                    {
                        if (stomp["status"].ToString().ToUpper() == "AUTHFAILED")
                        {
                            LoggingUtils.DebugLogOnly("chkLogin Auth Failed", LoggingUtils.LogLevel.ERROR);
                            return new BaseResult { rcod = ErrorCode.AUTH_FAILED, data = globalMFAResult };
                        }
                        else if (stomp["status"].ToString().ToUpper() == "AUTHCANCELED")
                        {
                            LoggingUtils.DebugLogOnly("chkLogin Auth Canceled", LoggingUtils.LogLevel.ERROR);
                            return new BaseResult { rcod = ErrorCode.AUTH_CANCELED, data = globalMFAResult };
                        }
                        else if (stomp["status"].ToString().ToUpper() == "REQUESTCANCEL")
                        {
                            LoggingUtils.DebugLogOnly("chkLogin Request Canceled", LoggingUtils.LogLevel.ERROR);
                            return new BaseResult { rcod = ErrorCode.AUTH_CANCELED, data = globalMFAResult };
                        }

                        return new BaseResult { rcod = ErrorCode.AUTH_TIMEOUT, data = globalMFAResult };
                    }
                }
            }
            catch (Exception e)
            {
                LoggingUtils.DebugOnBoth("Error on the QRCodeAuth / QRWebsocket" + e.Message, LoggingUtils.LogLevel.ERROR);
                LoggingUtils.DebugLogOnly(e.StackTrace, LoggingUtils.LogLevel.ERROR);
                // After logging, the exception is rethrown so that RunRoutine replies with
                // InternalServerError.
                throw;
            }

            if (!globalMFAResult.HasValues)
            {
                return new BaseResult { rcod = ErrorCode.AUTH_TIMEOUT, data = null };
            }

            // Only an rtCode of "0" gets here from the branch above, so in practice case 0 is the
            // one reached. The other cases map the code the same way GetQRResult does.
            switch (int.Parse(globalMFAResult["rtCode"].ToString()))
            {
                case 0:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_SUCCESS,
                        data = globalMFAResult
                    };
                case 2004:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_NOCHANNEL,
                        data = globalMFAResult
                    };
                case 2001:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_CANCELED,
                        data = globalMFAResult
                    };
                default:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_UNKNOWN,
                        data = globalMFAResult
                    };
            }

        }

        /// <summary>
        /// Asks Guardian directly for the result of an authentication identified by the given user
        /// and channel keys, with no websocket wait. rtCode 0 maps to AUTH_SUCCESS, 2004 to
        /// AUTH_NOCHANNEL, 2001 to AUTH_CANCELED and anything else to AUTH_UNKNOWN. A non-integer
        /// rtCode makes int.Parse throw, which reaches RunRoutine as InternalServerError.
        /// </summary>
        private BaseResult GetQRResult(JObject req)
        {
            var channelKey = req["channelKey"].ToString();
            var userKey = req["userKey"].ToString();

            var param = "?clientKey=";
            param += WebUtility.UrlEncode(clientKey);
            param += "&userKey=";
            param += WebUtility.UrlEncode(userKey);
            param += "&channelKey=";
            param += WebUtility.UrlEncode(channelKey);

            var data = HttpUtils.GetGuardian(guardianHost + "/api/v3/auth" + param);
            switch (int.Parse(data["rtCode"].ToString()))
            {
                case 0:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_SUCCESS,
                        data = data
                    };
                case 2004:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_NOCHANNEL,
                        data = data
                    };
                case 2001:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_CANCELED,
                        data = data
                    };
                default:
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_UNKNOWN,
                        data = data
                    };
            }
        }

        /// <summary>
        /// Lets a client push an authentication result into globalMFAResult. "data" holds JSON
        /// text, not an object, so it is parsed here. Only a result with rtCode "0" is kept;
        /// anything else clears the stored result, so a later GetMFAResultN reports AUTH_CANCELED.
        /// The reply is always SUCCESS.
        /// </summary>
        private BaseResult ReportMFAResult(JObject req)
        {
            JObject data = JObject.Parse(req["data"].ToString());

            if (data.ContainsKey("rtCode") && data["rtCode"].ToString() == "0")
            {
                globalMFAResult = data;
            } else
            {
                globalMFAResult = new JObject();
            }

            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS
            };
        }

        /// <summary>
        /// Hands out the stored MFA result once, and only to the account it belongs to. It needs a
        /// non-empty globalMFAResult whose userKey is linked to the given domain and user id in the
        /// local store. It then returns that account's token with the userKey and empties the
        /// shared result, so a second call gets AUTH_CANCELED. Without a match the stored result is
        /// left as it is.
        /// </summary>
        private BaseResult GetMFAResultN(JObject req)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();

            JObject data = new JObject();

            try
            {
                if (globalMFAResult.Count > 0 && UserUtilN.GetGuardianAccRow(domain, userId, globalMFAResult["userKey"].ToString()) != null)
                {
                    TB_AccountRow result = UserUtilN.GetAccountRow(domain, userId);
                    data["token"] = result.Token;
                    data["userKey"] = globalMFAResult["userKey"].ToString();

                    LoggingUtils.DebugOnBoth("MFA Result: " + globalMFAResult.ToString(), LoggingUtils.LogLevel.DEBUG);

                    globalMFAResult = new JObject();
                    Console.WriteLine("Should return success");
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_SUCCESS,
                        data = data
                    };
                }

                return new BaseResult
                {
                    rcod = ErrorCode.AUTH_CANCELED,
                    data = data
                };
            }
            catch (Exception e)
            {
                // The stored MFA value is logged with the error before rethrowing, so RunRoutine
                // replies with InternalServerError.
                LoggingUtils.DebugOnBoth(string.Format("Error on GetMFA Result : {0} with the MFA value: {1}", e.Message, globalMFAResult), LoggingUtils.LogLevel.ERROR);
                LoggingUtils.DebugLogOnly(e.StackTrace, LoggingUtils.LogLevel.ERROR);
                throw;
            }
        }

        /// <summary>
        /// Gives back the Guardian ids saved by ReqAndAuthN and replaces them with an empty array,
        /// so each list is returned once. When none are waiting the reply is AUTH_UNKNOWN with null
        /// data.
        /// </summary>
        private BaseResult GetNUsers(JObject req)
        {
            if (AbandonedUsers.Count > 0)
            {
                JObject data = new JObject
                {
                    ["userKey"] = AbandonedUsers
                };
                AbandonedUsers = new JArray();

                return new BaseResult
                {
                    rcod = ErrorCode.SUCCESS,
                    data = data
                };
            }

            return new BaseResult
            {
                rcod = ErrorCode.AUTH_UNKNOWN,
                data = null
            };
        }
        /// <summary>
        /// Logs in a local account through its linked Guardian id. No linked id gives
        /// InvalidRequestData. With exactly one id it runs the full push flow itself: POST an auth
        /// request, wait on the websocket with the returned channelKey, then GET the result with
        /// the same query string. With two or more ids it starts no login: it stores the list in
        /// AbandonedUsers for GetNUsers and returns it, so that a user can be chosen and the login
        /// run through ReqAuthN.
        /// </summary>
        private BaseResult ReqAndAuthN(JObject req)
        {
            string domain = req["domain"].ToString();
            string userId = req["userId"].ToString();
            JArray idList = UserUtilN.GetRelevantGuardianID(domain, userId);
            if (idList.Count == 0)
            {
                return new BaseResult { rcod = ErrorCode.InvalidRequestData, data = null };
            }

            //one item = success, else = need popup use selection
            if (idList.Count < 2)
            {
                JObject data = new JObject();

                data["clientKey"] = clientKey;
                data["userKey"] = idList[0].ToString();
                data["authPlatform"] = authPlatform;


                // A non-zero rtCode here means Guardian refused to open an auth channel, so there
                // is nothing to wait for on the websocket.
                var result = HttpUtils.PostGuardian(guardianHost + "/api/v3/auth", data);
                if (result["rtCode"].ToString() != "0")
                {
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_FAILED,
                        data = result
                    };
                }

                // The same query string serves both the websocket subscription and the later
                // result fetch. clientKey is added without URL encoding, unlike the other two
                // values.
                var param = "?channelKey=";
                param += WebUtility.UrlEncode(result["data"]["channelKey"].ToString());
                param += "&clientKey=";
                param += clientKey;
                param += "&userKey=";
                param += WebUtility.UrlEncode(idList[0].ToString());
                var loginStomp = WebsocketUtils.StompWS(guardianWebsocket + "/ws/v3/app/websocket" + param, socketTimeout);

                // An empty websocket result means the socketTimeout wait ended with no message.
                if (loginStomp.HasValues == false)
                {
                    return new BaseResult
                    {
                        rcod = ErrorCode.AUTH_TIMEOUT,
                        data = null
                    };
                }

                var loginResult = HttpUtils.GetGuardian(guardianHost + "/api/v3/auth" + param);

                LoggingUtils.DebugLogOnly("Received Authentication Token: \n" + loginResult.ToString(), LoggingUtils.LogLevel.DEBUG);
                switch (loginStomp["status"].ToString().ToUpper())
                {
                    case "AUTHCOMPLETED":
                        // On success the local account's stored token and the Guardian id are
                        // added to the Guardian result, so the caller gets everything it needs in
                        // one reply.
                        if (loginResult["rtCode"].ToString() == "0")
                        {
                            loginResult["token"] = UserUtilN.GetAccountRow(domain, userId)["token"].ToString();
                            loginResult["userKey"] = idList[0].ToString();
                            return new BaseResult
                            {
                                rcod = ErrorCode.AUTH_SUCCESS,
                                data = loginResult
                            };
                        }
                        else
                        {
                            return new BaseResult
                            {
                                rcod = ErrorCode.AUTH_UNKNOWN,
                                data = null
                            };
                        }

                    case "AUTHFAILED":
                        LoggingUtils.DebugLogOnly("chkLogin Auth Failed", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_FAILED,
                            data = null
                        };

                    case "AUTHCANCELED":
                        LoggingUtils.DebugLogOnly("chkLogin Auth Canceled", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_CANCELED,
                            data = null
                        };

                    case "REQUESTCANCEL":
                        LoggingUtils.DebugLogOnly("chkLogin Request Canceled", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_CANCELED,
                            data = null
                        };

                    default:
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_UNKNOWN,
                            data = loginResult
                        };
                }
            }
            else
            {
                // Several candidates: the list is both returned and saved, so the caller can also
                // get it later from GetNUsers.
                JObject data = new JObject
                {
                    ["userKey"] = idList
                };
                AbandonedUsers = idList;

                return new BaseResult
                {
                    rcod = ErrorCode.SUCCESS,
                    data = data
                };
            }
        }
        /// <summary>
        /// Sends a push auth request for a Guardian user key the caller has already chosen. A
        /// non-zero rtCode is returned as InvalidRequestData with Guardian's body attached;
        /// otherwise the body, including its channel data, is returned with SUCCESS for the caller
        /// to follow up.
        /// </summary>
        private BaseResult ReqAuthN(JObject req)
        {
            var userKey = req["userKey"].ToString();
            LoggingUtils.DebugLogOnly("Single User authentication start: ", LoggingUtils.LogLevel.DEBUG);
            var param = new JObject();
            param["clientKey"] = clientKey;
            param["userKey"] = userKey;
            param["authPlatform"] = authPlatform;
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------------Login from PC-----------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("Params: " + param?.ToString(), LoggingUtils.LogLevel.DEBUG);
            var result = HttpUtils.PostGuardian(guardianHost + "/api/v3/auth", param);
            LoggingUtils.DebugLogOnly("Result: \n" + result.ToString(), LoggingUtils.LogLevel.DEBUG);


            if (result["rtCode"].ToString() != "0")
            {
                return new BaseResult
                {
                    rcod = ErrorCode.InvalidRequestData,
                    data = result
                };
            }

            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };

        }

        /// <summary>
        /// Returns the Guardian ids that UserUtilN finds for the request, always with SUCCESS.
        /// </summary>
        private BaseResult GuardianIdList(JObject req)
        {
            var result = UserUtilN.GetGuardianIDList(req);
            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };
        }
        /// <summary>
        /// Starts a push login for a Guardian id and always replies SUCCESS with Guardian's raw
        /// response. The caller must check rtCode there and take the channelKey it needs for
        /// ChkLogin.
        /// </summary>
        private BaseResult ReqLogin(JObject req)
        {
            var userKey = req["guardianId"].ToString();
            var param = new JObject();
            param["clientKey"] = clientKey;
            param["userKey"] = userKey;
            param["authPlatform"] = authPlatform;
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------Login from Guardian Manager---------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("params: " + param?.ToString(), LoggingUtils.LogLevel.DEBUG);
            var result = HttpUtils.PostGuardian(guardianHost + "/api/v3/auth", param);
            LoggingUtils.DebugLogOnly("Result: " + result.ToString(), LoggingUtils.LogLevel.DEBUG);

            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };
        }

        /// <summary>
        /// Completes a login started by ReqLogin: waits on the websocket for the given channel,
        /// then fetches the auth result with the same query. AUTHCOMPLETED with rtCode "0" is
        /// success, and rememberMe set to "true" in any case keeps guardianId in
        /// Last_signed_username. The status text picks the other results, and an empty websocket
        /// result after socketTimeout gives AUTH_TIMEOUT.
        /// </summary>
        private BaseResult ChkLogin(JObject req)
        {
            var guardianId = req["guardianId"].ToString();
            var channelKey = req["channelKey"].ToString();
            var rememberMe = req["rememberMe"].ToString();

            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("-----Check Login Status from Websocket------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            var param = "?channelKey=";
            param += WebUtility.UrlEncode(req["channelKey"].ToString());
            param += "&clientKey=";
            param += clientKey;
            param += "&userKey=";
            param += WebUtility.UrlEncode(req["guardianId"].ToString());
            var stomp = WebsocketUtils.StompWS(guardianWebsocket + "/ws/v3/app/websocket" + param, socketTimeout);
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------Authentication Process Finished-----", LoggingUtils.LogLevel.DEBUG);
            LoggingUtils.DebugLogOnly("--------------------------------------------", LoggingUtils.LogLevel.DEBUG);

            // The result is fetched only when a websocket message arrived; a timeout skips the
            // fetch and falls through to AUTH_TIMEOUT.
            if (stomp.HasValues)
            {

                var result = HttpUtils.GetGuardian(guardianHost + "/api/v3/auth" + param);

                LoggingUtils.DebugLogOnly("Received Authentication Token: \n" + result.ToString(), LoggingUtils.LogLevel.ERROR);
                switch (stomp["status"].ToString().ToUpper())
                {
                    case "AUTHCOMPLETED":
                        // A completed status is not enough by itself: Guardian's rtCode must also
                        // be "0", otherwise the reply is AUTH_FAILED.
                        if (result["rtCode"].ToString() == "0")
                        {
                            if (rememberMe.ToUpper() == "TRUE")
                            {
                                Last_signed_username = guardianId;
                            }
                            else
                            {
                                Last_signed_username = "";
                            }
                            return new BaseResult
                            {
                                rcod = ErrorCode.AUTH_SUCCESS,
                                data = result
                            };
                        }
                        else
                        {
                            return new BaseResult
                            {
                                rcod = ErrorCode.AUTH_FAILED,
                                data = result
                            };
                        }

                    case "AUTHFAILED":
                        LoggingUtils.DebugOnBoth("chkLogin Auth Failed", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_FAILED,
                            data = result
                        };

                    case "AUTHCANCELED":
                        LoggingUtils.DebugOnBoth("chkLogin Auth Canceled", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_CANCELED,
                            data = result
                        };

                    case "REQUESTCANCEL":
                        LoggingUtils.DebugOnBoth("chkLogin Request Canceled", LoggingUtils.LogLevel.ERROR);
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_CANCELED,
                            data = result
                        };

                    default:
                        return new BaseResult
                        {
                            rcod = ErrorCode.AUTH_UNKNOWN,
                            data = result
                        };
                }

            }

            return new BaseResult
            {
                rcod = ErrorCode.AUTH_TIMEOUT,
                data = null
            };
        }

        /// <summary>
        /// These account handlers pass the request straight to UserUtilN, whose BaseResult becomes
        /// the reply unchanged.
        /// </summary>
        private BaseResult AddUser(JObject req)
        {
            return UserUtilN.AddUser(req);
        }

        private BaseResult DelUser(JObject req)
        {
            return UserUtilN.DelUser(req);
        }

        private BaseResult EdtUser(JObject req)
        {
            return UserUtilN.EditUser(req);
        }

        /// <summary>
        /// reqSocket is passed along so that UserUtilN can send on the request side while handling
        /// the attempt.
        /// </summary>
        private BaseResult PasswordLoginAttempt(JObject req)
        {
            return UserUtilN.PasswordLoginAttempt(req, reqSocket);
        }

        /// <summary>
        /// Blocks the reply until StillCheckingPwd is false, then reports whether a password change
        /// through the manager is needed and for which user id. Because RunRoutine handles one
        /// request at a time, no other request is served while this waits.
        /// </summary>
        private BaseResult PasswordChangedNotif(JObject data)
        {
            do { }
            while (StillCheckingPwd);


            JObject tempData = new JObject();
            tempData["changeNeeded"] = MustChangePwdUsingManager.ToString();
            tempData["userId"] = FailedUsername.ToString();

            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = tempData
            };
        }

        /// <summary>
        /// Users returns the accounts UserUtilN relates to the request, and UsersAll returns every
        /// account; both always reply SUCCESS.
        /// </summary>
        private BaseResult Users(JObject req)
        {
            var result = UserUtilN.GetRelatedUsers(req);
            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };
        }

        private BaseResult UsersAll(JObject req)
        {
            var result = UserUtilN.GetAllUsers();
            return new BaseResult
            {
                rcod = ErrorCode.SUCCESS,
                data = result
            };
        }

        /// <summary>
        /// Serializes the object's public members with Json.NET and sends them as one UTF-8 frame,
        /// which is the single reply for the request being handled.
        /// </summary>
        private void SendResult(Object obj)
        {
            string retVal = JObject.FromObject(obj).ToString();

            LoggingUtils.DebugConsoleOnly("RES => [" + retVal + "]");
            LoggingUtils.DebugLogOnly("Send Result To Local Provider/Guardian Manager => \n[" + retVal + "]", LoggingUtils.LogLevel.DEBUG);
            socket.SendFrame(Encoding.UTF8.GetBytes(retVal));
        }

        /// <summary>
        /// Error replies carry only the code; data keeps its default value.
        /// </summary>
        private void SendError(ErrorCode ecod)
        {
            BaseResult br = new BaseResult() { rcod = ecod };

            LoggingUtils.DebugOnBoth(br.ToString(), LoggingUtils.LogLevel.ERROR);
            SendResult(br);
        }

        /// <summary>
        /// Main loop: receive one frame, parse it as JSON, send it to the handler for "path", and
        /// reply. Every branch sends exactly one reply, which the reply socket needs before it can
        /// receive again. Handler exceptions give InternalServerError. Bad JSON, a missing "path"
        /// and any other error outside a handler give InvalidRequestData and are reported to App
        /// Center with the raw request text. The callbacks are cleared and registered again so that
        /// a second call does not fail on duplicate keys.
        /// </summary>
        public async Task RunRoutine(CancellationToken ct)
        {
            this.callbacks.Clear();
            RegCallbacks();

            LoggingUtils.DebugOnBoth("Guardian Local Server is running using Async Function!", LoggingUtils.LogLevel.INFO);
            while (true)
            {
                // Set before the try block so the outer catch can attach whatever text was
                // received to the crash report.
                string data = "";
                LoggingUtils.DebugOnBoth("Inside ASync while true RUN", LoggingUtils.LogLevel.DEBUG);
                try
                {
                    data = Encoding.UTF8.GetString(this.socket.ReceiveFrameBytes());

                    LoggingUtils.DebugConsoleOnly("REQ => [" + data + "]");
                    LoggingUtils.DebugLogOnly("Receive request from Provider/Guardian Manager => \n[" + data + "]", LoggingUtils.LogLevel.DEBUG);

                    var request = JObject.Parse(data);
                    var path = request["path"].ToString();
                    Callback func;

                    if (this.callbacks.TryGetValue(path, out func))
                    {
                        try
                        {
                            var reply = func(request);
                            SendResult(reply);
                        }
                        catch (Exception e2)
                        {
                            LoggingUtils.DebugOnBoth(e2.Message, LoggingUtils.LogLevel.ERROR);
                            LoggingUtils.DebugLogOnly(e2.StackTrace, LoggingUtils.LogLevel.ERROR);
                            SendError(ErrorCode.InternalServerError);
                        }
                    }
                    else
                    {
                        LoggingUtils.DebugOnBoth("Callback error : " + ErrorCode.InvalidRequestData, LoggingUtils.LogLevel.ERROR);
                        SendError(ErrorCode.InvalidRequestData);
                    }
                }
                catch (Exception e)
                {
                    LoggingUtils.DebugOnBoth(e.Message, LoggingUtils.LogLevel.ERROR);
                    LoggingUtils.DebugLogOnly(e.StackTrace, LoggingUtils.LogLevel.ERROR);
                    Crashes.TrackError(e, new Dictionary<string, string>
                        {
                            { "Component", "LocalServer" },
                            { "Additional Info", "Callback Error" },
                            { "data", data }
                        });

                    SendError(ErrorCode.InvalidRequestData);
                }

                // Cancellation is checked only after a request has been answered; while
                // ReceiveFrameBytes waits for the next frame the token has no effect.
                ct.ThrowIfCancellationRequested();
            }
        }
    }
}
