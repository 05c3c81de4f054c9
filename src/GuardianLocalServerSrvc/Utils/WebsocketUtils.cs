/*
 * Waits for the outcome of an authentication over a STOMP websocket. SetConfig stores the status
 * topic from the configuration. StompWS then connects, subscribes to that topic and blocks its
 * caller until a final status arrives or the timeout passes. The socket's handlers hand the
 * matching message back through a shared variable and a reset event.
 */
using System.Security.Authentication;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace GuardianLocalServerSrvc.Utils
{
    class WebsocketUtils
    {
        private static string socketStatusTopic;

        public static void SetConfig(JObject configObj)
        {
            // Must run before StompWS; until then the topic is null and the SUBSCRIBE frame names
            // an empty destination. A missing LocalServer, Basic or SocketTopic key throws
            // NullReferenceException.
            socketStatusTopic = configObj["LocalServer"]["Basic"]["SocketTopic"].ToString();
        }

        // STOMP over the Guardian websocket: the first status message of the subscribed topic, or an empty object after the timeout.
        public static JObject StompWS(string url, int timeoutMs)
        {
            JObject finalObj = new JObject();
            LoggingUtils.DebugLogOnly("Websocket URL: " + url, LoggingUtils.LogLevel.DEBUG);

            // ws is declared second, so it is disposed first, before the event that its message
            // handler sets.
            using (var answered = new ManualResetEvent(false))
            using (var ws = new WebSocket(url))
            {
                // For wss URLs only TLS 1.2 is offered.
                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                ws.OnOpen += (sender, e) =>
                {
                    // Sent from OnOpen, so the frames go out only once the socket is open; each
                    // STOMP frame ends with a NUL character.
                    ws.Send("CONNECT\naccept-version:1.0,1.1,2.0\n\n\0\n");
                    ws.Send("SUBSCRIBE\nid:0\ndestination:" + socketStatusTopic + "\nack:client\n\n\0\n");
                };
                ws.OnMessage += (sender, e) =>
                {
                    LoggingUtils.DebugLogOnly("Websocket Reply: \n" + e.Data, LoggingUtils.LogLevel.DEBUG);
                    int startIndex = e.Data.IndexOf('{');
                    if (startIndex < 0)
                    {
                        return;
                    }
                    // The body is cut from the first '{' to the last '}', which drops the STOMP
                    // headers and the trailing NUL; frames with no '{', such as CONNECTED, return
                    // early above.
                    var msgObject = JObject.Parse(e.Data.Substring(startIndex, e.Data.LastIndexOf('}') + 1 - startIndex));
                    // Status is matched case-insensitively by uppercasing; a missing status or any
                    // other value leaves the wait running.
                    switch (msgObject["status"]?.ToString().ToUpper())
                    {
                        case "AUTHCOMPLETED":
                        case "AUTHCANCELED":
                        case "REQUESTCANCEL":
                        case "AUTHFAILED":
                            finalObj = msgObject;
                            answered.Set();
                            break;
                    }
                };
                ws.OnError += (sender, e) => LoggingUtils.DebugOnBoth("Websocket error: " + e.Message, LoggingUtils.LogLevel.ERROR);
                ws.Connect();
                // Whether the event was signalled is not checked; an empty finalObj is what marks
                // a timeout to the caller.
                answered.WaitOne(timeoutMs);
                ws.Close(CloseStatusCode.Normal, "Authentication Is Finished");
            }
            return finalObj;
        }
    }
}
