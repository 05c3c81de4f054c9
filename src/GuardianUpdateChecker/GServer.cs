/*
 * Talks to a local server over NetMQ in both directions: a request socket connects out to the
 * local server address, and a response socket bound on the updater response address receives
 * notifications. SetConfig only takes effect if it runs before GetInstance and Bind, because those
 * two read the static addresses when they are called. Both message methods parse JSON frames and
 * return the reply's data object when rcod is 0, or an empty object otherwise.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Text;
using NetMQ;
using NetMQ.Sockets;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace GuardianUpdateChecker
{
    class GServer
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public static string guardianLocalServerAddr = "tcp://127.0.0.1:32323";
        public static string updaterRespAddr = "tcp://127.0.0.1:32325";
        public static string updateAddress = "https://updates.example/GFW";
        public static string xmlDB = "/version.xml";

        NetMQ.Sockets.ResponseSocket respSocket = new NetMQ.Sockets.ResponseSocket();

        private static GServer server = new GServer();
        private static NetMQ.Sockets.RequestSocket socket;

        /// <summary>
        /// Each path must exist in configObj, because a missing section makes the indexer return
        /// null and the next lookup then throws a NullReferenceException.
        /// </summary>
        internal static void SetConfig(JObject configObj)
        {
            guardianLocalServerAddr = configObj["Common"]["LocalServerAddress"].ToString();
            updateAddress = configObj["Updater"]["Basic"]["IISAddress"].ToString();
            xmlDB = configObj["Updater"]["Basic"]["XmlDB"].ToString();
            updaterRespAddr = configObj["UpdateChecker"]["Basic"]["UpdaterRespAddress"].ToString();
        }

        public static GServer GetInstance()
        {
            // Each call opens a new request socket and replaces the static one that PwdChangeNotif
            // uses.
            socket = new NetMQ.Sockets.RequestSocket(guardianLocalServerAddr);
            log.Info("Guardian Update Checker Connected to :" + guardianLocalServerAddr);
            
            return server;

        }
        public void Bind()
        {
            try
            {
                respSocket.Bind(updaterRespAddr);
                log.Debug("GuardianUpdateChecker is Running on: " + updaterRespAddr + " and LocalServer on: " + guardianLocalServerAddr + " and the UpdateAddress is on: " + updateAddress);
            }
            catch (Exception e)
            {
                log.Error("error on binding GuardianUpdateChecker :" + e.Message);
                log.Error(e.StackTrace);
                // The exception is rethrown so that the caller sees bind failures, such as the
                // address already being in use.
                throw;
            }
        }

        public JObject PwdChangeNotif()
        {
            JObject obj = new JObject();
            obj.Add("path", "/passwordChangedNotif");

            log.Info("Send PwdChangedNotif data to GuardianLocalServer: " + obj.ToString());
        
           
            socket.SendFrame(Encoding.UTF8.GetBytes(obj.ToString()));

            // A request socket must alternate send and receive, so this call blocks until the
            // local server replies.
            JObject resp = JObject.Parse(socket.ReceiveFrameString());

            log.Info("Receive PwdChangedNotif from GuardianLocalServer: " + resp.ToString());


            // The reply must carry an integer rcod, and any nonzero value gives an empty object
            // instead of data.
            if (resp["rcod"].Value<int>() == 0)
            {
                return resp["data"].Value<JObject>();
            }

            return new JObject();
            
        }

        public JObject PwdChangeNotifResp()
        {
            JObject obj = JObject.Parse(respSocket.ReceiveFrameString());

            log.Info("Receive PwdNotifResp from GuardianLocalServer: " + obj.ToString());

            // A response socket may only send after it has received, so the received JSON is
            // echoed back unchanged as the reply.
            respSocket.SendFrame(Encoding.UTF8.GetBytes(obj.ToString()));
            log.Info("Send data back to LocalServer: " + obj.ToString());

            if (obj["rcod"].Value<int>() == 0)
            {
                return obj["data"].Value<JObject>();
            }

            return new JObject();
        }
    }
}
