/*
 * Talks to a remote authentication host over HTTP and a STOMP-over-WebSocket channel, and relays
 * results to a local server over a NetMQ request socket. SetConfig must run first: it fills the
 * static host, key, topic and timeout fields. GetInstance then opens the request socket and
 * returns the single shared instance. An auth flow (QRAuthStomp after QRRequestCode, or
 * AuthUsingGuardianID) resets globalMFAResult and waits in StompWS for a terminal status. It then
 * fetches the final result with a GET, stores it in globalMFAResult and sends it on through
 * ReportMFAResult. All HTTP calls share one cookie container.
 */
using MFAUtils.Properties;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using WebSocketSharp;

namespace MFAUtils
{
    public class GServer
    {
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The one instance handed out by GetInstance; configuration and the NetMQ socket are
        /// static, so every caller shares them.
        /// </summary>
        private static GServer server = new GServer();
        /// <summary>
        /// Shared by the GET, POST and DELETE helpers, so cookies set by one response go out with
        /// later requests.
        /// </summary>
        private CookieContainer cookies = new CookieContainer();
        private static string guardianHost;
        private static string clientKey;
        private static string guardianLocalServerAddr;
        /// <summary>
        /// DelDirectQR adds this value to the delete body only when it is not empty.
        /// </summary>
        private string onGoingUserKey = "";
        private static string authPlatform;
        /// <summary>
        /// Milliseconds, passed to StompWS as the wait limit for the QR flow.
        /// </summary>
        private static int qrCodeTimeOut;
        /// <summary>
        /// Result of the latest auth flow; each flow starts by replacing it, and ReportMFAResult
        /// sends it to the local server.
        /// </summary>
        private JObject globalMFAResult = new JObject();
        private static string guardianWebsocket;
        /// <summary>
        /// STOMP destination that StompWS subscribes to once the websocket opens.
        /// </summary>
        private static string socketStatusTopic;
        /// <summary>
        /// Static NetMQ request socket to the local server, replaced on every GetInstance call;
        /// ReportMFAResult and GetNUserKeys need it set.
        /// </summary>
        private static RequestSocket socket;
        /// <summary>
        /// Reads values from the "Common" and "MFAUtils"/"Basic" sections; a missing section makes
        /// the chained indexer throw, and a non-numeric timeout makes int.Parse throw.
        /// </summary>
        public static void SetConfig(JObject obj)
        {
            guardianHost = obj["Common"]["GuardianHostAddress"].ToString();
            guardianLocalServerAddr = obj["Common"]["LocalServerAddress"].ToString();
            clientKey = obj["Common"]["ClientKey"].ToString();
            authPlatform = obj["Common"]["AuthPlatform"].ToString();
            socketStatusTopic = obj["MFAUtils"]["Basic"]["SocketTopic"].ToString();
            qrCodeTimeOut = int.Parse(obj["MFAUtils"]["Basic"]["QRAuthTimeout"].ToString());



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
        }

        /// <summary>
        /// Each call disposes the previous request socket and creates a new one; NetMQ connects it
        /// to the address, or binds it if the address starts with '@'.
        /// </summary>
        public static GServer GetInstance()
        {
            socket?.Dispose();
            socket = new RequestSocket(guardianLocalServerAddr);
            log.Info("QRCode Generator is Connected to :" + guardianLocalServerAddr);

            return server;
        }

        /// <summary>
        /// Sends {"path":"/reportMFAResult","data":...} and blocks for the reply; an empty result
        /// is not sent, and a non-zero rcod gives an empty object.
        /// </summary>
        public JObject ReportMFAResult()
        {
            if (globalMFAResult.Count == 0 || globalMFAResult == null)
            {
                return new JObject();
            }
            JObject obj = new JObject();
            obj.Add("path", "/reportMFAResult");
            // The result goes in as JSON text inside a string field, not as a nested object.
            obj.Add("data", globalMFAResult.ToString());

            log.Info("Send reportMFAResult GuardianLocalServer: " + obj);

            // A request socket must alternate send and receive, so this send is always followed by
            // the blocking receive below.
            socket.SendFrame(Encoding.UTF8.GetBytes(obj.ToString()));

            JObject replyObj = JObject.Parse(socket.ReceiveFrameString(Encoding.UTF8));

            log.Info("Receive data from GuardianLocalServer: " + replyObj);

            // rcod 0 means success; the reply's "data" object is returned to the caller.
            if (replyObj["rcod"].Value<int>() == 0)
            {
                return replyObj["data"].Value<JObject>();
            }
            return new JObject();
        }

        /* Get 방식의 QR Code 보여주기 API 입니다 */
        public JObject QRRequestCode()
        {
            // clientKey and authPlatform are added to the query as they are, without URL encoding;
            // the parsed JSON response is returned unchanged.
            string url = "/api/v3/qr/generate" + "?clientKey=" + clientKey;
            url += "&authPlatform=" + authPlatform;
            Console.WriteLine("Generate QR URL:" + url);
            JObject qrResponse = GetGuardian(guardianHost + url);

            log.Debug("QR HTTP get value: " + qrResponse?.ToString());

            return qrResponse;
        }

        /// <summary>
        /// Waits up to qrCodeTimeOut on the QR websocket. If the reply carries a non-empty userKey,
        /// it fetches the auth result, tags it with that key and reports it. Otherwise, such as on
        /// a timeout or a message without userKey, it returns an empty object.
        /// </summary>
        public JObject QRAuthStomp(string qrId)
        {
            globalMFAResult = new JObject();
            /* 스톰프 프로토콜 부분 */
            string path = "?qrId=";
            // qrId is URL-encoded because it is put straight into the websocket query string.
            path += WebUtility.UrlEncode(qrId);

            string wsUrl = guardianWebsocket + "/ws/v3/app/qr/websocket";
            wsUrl += path;

            JObject socketReply = new JObject();

            log.Debug("Websocket URL: " + wsUrl);
            try
            {
                socketReply = StompWS(wsUrl,qrCodeTimeOut);

                // E.g. a reply {"userKey":"u1","channelKey":"c1",...} leads to GET
                // host/api/v3/auth?clientKey=..&userKey=u1&channelKey=c1; a reply with userKey
                // must also carry channelKey.
                if (socketReply.ContainsKey("userKey") && socketReply["userKey"].ToString() != "")
                {
                    path = "?clientKey=";
                    path += WebUtility.UrlEncode(clientKey);
                    path += "&userKey=";
                    path += WebUtility.UrlEncode(socketReply["userKey"].ToString());
                    path += "&channelKey=";
                    path += WebUtility.UrlEncode(socketReply["channelKey"].ToString());

                    JObject response = GetGuardian(guardianHost + "/api/v3/auth" + path);
                    globalMFAResult = response;
                    // The websocket's userKey is written into the fetched result so the reported
                    // and returned object names the user.
                    globalMFAResult["userKey"] = socketReply["userKey"].ToString();
                    // The local server's reply is not used; the method returns globalMFAResult
                    // either way.
                    ReportMFAResult();
                    log.Debug("Finished QR Auth with result: " + globalMFAResult?.ToString());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nError on the QRCodeAuth\n" + ex.Message);
                log.Error("Error QRWebsocket: " + ex.Message);
                log.Error(ex.StackTrace);
                // Rethrows the same exception after logging, keeping its stack trace for the
                // caller.
                throw;
            }

            return globalMFAResult;
        }

        /// <summary>
        /// Unlike the GET and POST helpers, takes a path relative to guardianHost and joins it with
        /// "/". It sends a JSON body with DELETE and parses the response as JSON. A non-success
        /// HTTP status makes GetResponse throw WebException.
        /// </summary>
        private JObject DeleteGuardian(string url, JObject data)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(guardianHost + "/" + url);
            request.ContentType = "application/json";
            request.Method = "DELETE";
            request.KeepAlive = true;
            request.CookieContainer = cookies;

            // The body is written and its stream closed before GetResponse, so the request is
            // complete when the response is requested.
            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                sw.Write(data.ToString());
            }

            using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return JObject.Parse(sr.ReadToEnd());
            }
        }

        /// <summary>
        /// The userId argument is sent under the "userKey" field.
        /// </summary>
        public JObject DelDirectUserKey(string userId)
        {
            JObject data = new JObject
            {
                ["clientKey"] = clientKey,
                ["userKey"] = userId
            };
            log.Debug("Delete Attempted with data: " + data.ToString());
            return DeleteGuardian("api/v3/auth", data);
        }

        /// <summary>
        /// Sends clientKey and qrId, plus userKey only when onGoingUserKey is set; both variants go
        /// to the same api/v3/auth DELETE.
        /// </summary>
        public JObject DelDirectQR(string qrId)
        {
            JObject data = new JObject();
            if (onGoingUserKey != "")
            {
                data = new JObject
                {
                    ["clientKey"] = clientKey,
                    ["qrId"] = qrId,
                    ["userKey"] = onGoingUserKey
                };
            }
            else
            {
                data = new JObject
                {
                    ["clientKey"] = clientKey,
                    ["qrId"] = qrId
                };
            }
            log.Debug("Delete Attempted with data: " + data.ToString());
            return DeleteGuardian("api/v3/auth", data);
        }

        /// <summary>
        /// Takes a full URL and POSTs the JSON body with the shared cookies; a non-success status
        /// surfaces as a WebException from GetResponse.
        /// </summary>
        private JObject PostGuardian(string url, JObject data)
        {

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url ?? "");
            request.ContentType = "application/json";
            request.Method = "POST";
            request.KeepAlive = true;
            request.CookieContainer = cookies;

            using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
            {
                sw.Write(data.ToString());
            }

            using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return JObject.Parse(sr.ReadToEnd());
            }


        }

        /// <summary>
        /// Takes a full URL, including any query string, and parses the whole response body as one
        /// JSON object.
        /// </summary>
        private JObject GetGuardian(string fullUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fullUrl ?? "");
            request.ContentType = "application/json";
            request.Method = "GET";
            request.KeepAlive = true;
            request.CookieContainer = cookies;

            using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream()))
            {
                return JObject.Parse(sr.ReadToEnd());
            }

        }

        /// <summary>
        /// Reports whether guardianHost can be opened for reading. The stream is closed at once
        /// without reading it. Any exception, such as a host string that is not an absolute URL, is
        /// logged and gives false.
        /// </summary>
        public bool CheckInternet()
        {
            string host = guardianHost;
            try
            {
                using (WebClient client = new WebClient())
                {
                    using (client.OpenRead(host))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Ping Failed");
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// POSTs the auth request. If rtCode is "0", it waits 30 s on the websocket for the
        /// channel. The outcome sets globalMFAResult: AUTHCOMPLETED fetches and reports the final
        /// result. Another status passes that message back. No status at all means "TIMEOUT". A
        /// non-zero rtCode returns the POST response marked "RTCODE".
        /// </summary>
        public JObject AuthUsingGuardianID(string userKey)
        {
            globalMFAResult = new JObject();
            JObject postData = new JObject();
            postData["clientKey"] = clientKey;
            // The trimmed key goes in the POST body; the websocket and result queries below use
            // userKey as given.
            postData["userKey"] = userKey.Trim();
            postData["authPlatform"] = authPlatform;

            log.Debug("--------------------------------------------");
            log.Debug("--------Login from Guardian MFA UTILS-------");
            log.Debug("--------------------------------------------");
            log.Debug("params: " + postData?.ToString());

            JObject postResult = PostGuardian(guardianHost + "/api/v3/auth", postData);

            log.Debug("postResult: " + postResult?.ToString());
            // Compared as text, so a numeric 0 and a string "0" both match.
            if (postResult["rtCode"].ToString() == "0")
            {
                string channelTopic = postResult["data"]["channelKey"].ToString();

                log.Debug("--------------------------------------------");
                log.Debug("-----Check Login Status from Websocket------");
                log.Debug("--------------------------------------------");
                string path = "?channelKey=";
                path += WebUtility.UrlEncode(channelTopic);
                path += "&clientKey=";
                // clientKey is appended without encoding, unlike the other query values here.
                path += clientKey;
                path += "&userKey=";
                path += WebUtility.UrlEncode(userKey);

                string wsUrl = (guardianHost.Contains("https") == true ? guardianHost.Replace("https", "wss") : guardianHost.Replace("http", "ws")) + "/ws/v3/app/websocket";
                wsUrl += path;

                // SOCKET_TIMEOUT
                int socketTimeOutMilSec = 30000;
                // Fixed 30000 ms (30 s) wait, separate from the configured QR timeout.
                JObject socketReply = StompWS(wsUrl, socketTimeOutMilSec);

                log.Debug("---------------------------------------------");
                log.Debug("-----Authentication Process Finished---------");
                log.Debug("---------------------------------------------");

                // ToUpper makes the status match case-insensitive.
                if (socketReply.ContainsKey("status") && socketReply["status"].ToString().ToUpper() == "AUTHCOMPLETED")
                {
                    path = "?clientKey=";
                    path += WebUtility.UrlEncode(clientKey);
                    path += "&userKey=";
                    path += WebUtility.UrlEncode(userKey);
                    path += "&channelKey=";
                    path += WebUtility.UrlEncode(channelTopic);

                    JObject response = GetGuardian(guardianHost + "/api/v3/auth" + path);
                    globalMFAResult = response;
                    globalMFAResult["userKey"] = userKey;
                    ReportMFAResult();

                    log.Debug("General Auth Result: " + globalMFAResult?.ToString());

                }
                else if (socketReply.ContainsKey("status") && socketReply["status"].ToString().ToUpper() != "AUTHCOMPLETED")
                {
                    // StompWS only returns a non-empty object for completed or cancelled/failed
                    // statuses, so this branch carries AUTHCANCELED, REQUESTCANCEL or AUTHFAILED
                    // back to the caller.
                    globalMFAResult = socketReply;
                }
                else
                {
                    // StompWS returned an empty object (deadline passed), and globalMFAResult is
                    // still the empty object from the start, so the result is
                    // {"status":"TIMEOUT"}.
                    globalMFAResult["status"] = "TIMEOUT";
                }

            }
            else
            {
                // The server's response is returned with its rtCode intact and "status" set to
                // "RTCODE", so callers can tell this case from the websocket outcomes.
                globalMFAResult = postResult;
                globalMFAResult["status"] = "RTCODE";
            }

            return globalMFAResult;
        }



        /// <summary>
        /// Connects, sends STOMP CONNECT and SUBSCRIBE on open, and lets OnMessage store the first
        /// terminal status message. The calling thread polls for that message until the deadline.
        /// It returns the message, or an empty object if none arrived in time.
        /// </summary>
        private JObject StompWS(string finalUrl, int timeoutMs)
        {
            JObject finalObj = new JObject();

            // E.g. 30000 ms requested at 10:00:00 local time gives a deadline of 10:00:30.
            DateTime socketDeadline = DateTime.Now;
            socketDeadline = socketDeadline.AddMilliseconds(timeoutMs);
            
            

            log.Debug("Websocket URL: " + finalUrl);

            using (var ws = new WebSocket(finalUrl))
            {
                // Restricts the TLS handshake to TLS 1.2 for wss URLs.
                ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                JObject msgObject = new JObject();
                
                // Runs on WebSocketSharp's receive thread; it writes finalObj, which the polling
                // loop below reads.
                ws.OnMessage += (sender, e) =>
                {
                    Console.WriteLine("Received message: " + e.Data);
                    log.Debug("Websocket Reply: \n" + e.Data);
                    // The JSON body is taken from the first '{' to the first '}' inclusive; e.g.
                    // "MESSAGE\n...\n\n{\"status\":\"AUTHCOMPLETED\"}\0" yields
                    // {"status":"AUTHCOMPLETED"}. Frames without '{', such as CONNECTED, are
                    // ignored.
                    int startIndex = e.Data.IndexOf('{');
                    int endIndex = e.Data.IndexOf('}');
                    endIndex += 1;

                    if (startIndex >= 0)
                    {
                        msgObject = JObject.Parse(e.Data.Substring(startIndex, (endIndex - startIndex)));

                        // Every parsed body is expected to carry "status"; other statuses leave
                        // finalObj untouched and the socket open.
                        if (msgObject["status"].ToString().ToUpper() == "AUTHCOMPLETED")
                        {
                            Console.WriteLine("THE AUTHENTICATION IS COMPLETED~~~~~");
                            // Only the first terminal message is kept, even if more arrive before
                            // the socket closes.
                            if (finalObj.Count == 0)
                            {
                                finalObj = msgObject;
                            }
                            ws.Close();
                        }
                        else if (msgObject["status"].ToString().ToUpper() == "AUTHCANCELED" ||
                                msgObject["status"].ToString().ToUpper() == "REQUESTCANCEL" ||
                                msgObject["status"].ToString().ToUpper() == "AUTHFAILED")
                        {
                            Console.WriteLine("THE AUTHENTICATION IS CANCELED~~~~~");
                            if (finalObj.Count == 0)
                            {
                                finalObj = msgObject; 
                            }
                            
                            ws.Close();
                        }
                    }
                };
                // STOMP frames are a command line, header lines and a blank line, ended by a NUL
                // character. Subscription id 0 with client acknowledgement listens on
                // socketStatusTopic.
                ws.OnOpen += (sender, e) =>
                {
                    ws.Send("CONNECT\n" +
                    "accept-version:1.0,1.1,2.0\n\n" +
                    "\0\n");
                    ws.Send("SUBSCRIBE\n" +
                    "id:0\n" +
                    "destination:" + socketStatusTopic + "\n" +
                    "ack:client\n\n" +
                    "\0\n");
                };
                ws.OnError += (sender, e) =>
                {
                    log.Error("Websocket Reply: \n" + e.Message);
                    Console.WriteLine("Error: " + e.Message);
                };
                // Connect blocks until the handshake finishes, after which OnOpen sends the
                // subscription.
                ws.Connect();

                // Checks finalObj continuously without sleeping, returning as soon as OnMessage
                // has stored a terminal message.
                do
                {
                    if (finalObj?.Count > 0)
                    {
                        ws.Close(CloseStatusCode.Normal, "Authentication Is Finished");
                        return finalObj;
                    }
                }
                while (DateTime.Now < socketDeadline);

                // Deadline reached: the socket is closed and whatever finalObj holds, normally
                // empty, is returned.
                ws.Close(CloseStatusCode.Normal, "Authentication Is Finished");
            }

            return finalObj;
        }

        /// <summary>
        /// Same request/reply exchange as ReportMFAResult, with path "/getNUsers" and no data;
        /// GetInstance must have created the socket first.
        /// </summary>
        public JObject GetNUserKeys()
        {
            JObject obj = new JObject();
            obj.Add("path", "/getNUsers");

            log.Info("Send getNUsers to GuardianLocalServer: " + obj);

            socket.SendFrame(Encoding.UTF8.GetBytes(obj.ToString()));

            JObject replyObj = JObject.Parse(socket.ReceiveFrameString(Encoding.UTF8));

            log.Info("Receive data from GuardianLocalServer: " + replyObj);

            if (replyObj["rcod"].Value<int>() == 0)
            {
                return replyObj["data"].Value<JObject>();
            }
            return new JObject();
        }
    }
}
