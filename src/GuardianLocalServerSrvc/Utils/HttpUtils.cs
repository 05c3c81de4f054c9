/*
 * Sends JSON requests with POST, GET or DELETE and parses each response body as one JSON object.
 * All three methods share a single static cookie container, so cookies set by any response are
 * sent with later requests from any of them for the life of the process.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;

namespace GuardianLocalServerSrvc.Utils
{
    class HttpUtils
    {
        static CookieContainer cookies = new CookieContainer();
        public static JObject PostGuardian(string url, JObject data)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url == null ? "" : url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.CookieContainer = cookies;


            // Disposing the writer flushes the body and closes the request stream, which has to
            // happen before GetResponse sends the request.
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(data.ToString());

            }

            // A status code of 400 or above makes GetResponse throw WebException, so only bodies
            // of successful responses reach the parser; a body that is not a single JSON object
            // makes JObject.Parse throw.
            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                return JObject.Parse(streamReader.ReadToEnd());
            }
        }

        public static JObject GetGuardian(string url)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url == null ? "" : url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.CookieContainer = cookies;

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                return JObject.Parse(streamReader.ReadToEnd());
            }
        }

        public static JObject DeleteGuardian(string url, JObject data)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url == null ? "" : url);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "DELETE";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.CookieContainer = cookies;


            // DELETE also carries a JSON body, written the same way as in PostGuardian.
            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
            {

                streamWriter.Write(data.ToString());

            }

            var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                return JObject.Parse(streamReader.ReadToEnd());
            }
        }
    }
}
