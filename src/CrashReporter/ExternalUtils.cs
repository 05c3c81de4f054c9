/*
 * Builds and uploads a crash report through App Center Crashes, and provides the network lookups
 * the send flow uses. SendData takes the last error message and its trailing lines from
 * InternalUtils.GetLastMessageInJObj, gathers recent log files from every log subfolder through
 * InternalUtils.GetAllNLogFileNameDesc, and attaches them with the user's text to one tracked
 * error. The IP helpers run in sequence: the public address from GetCurrentPublicIPAddr feeds
 * GetCurrentCountryCode. Both log lookups read folder names stored by InternalUtils.SetConfig, so
 * that call must happen first.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace CrashReporter
{
    class ExternalUtils
    {
        public static bool TestInternet()
        {
            try
            {
                var ping = new Ping();
                // Sends one echo request with a 1000 ms timeout and a 32-byte zero payload; any
                // failure, such as a host name that cannot be resolved, reaches the catch and is
                // reported as no connection.
                var reply = ping.Send("google.com", 1000, new byte[32], new PingOptions());
                return reply.Status == IPStatus.Success;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true whenever it completes; when withConsent is false, nothing is read or sent.
        /// </summary>
        public static bool SendData(bool withConsent, WindowsLogonComponent wlc, string emailReceiver, string userDesc)
        {
            if (withConsent)
            {
                var _crashLog = InternalUtils.GetLastMessageInJObj(wlc);

                var _exceptionMsg = _crashLog["msg"];
                var _exceptionStackTrace = _crashLog["stackTrace"];

                Exception _sendingException = new Exception(_exceptionMsg.ToString());

                JArray _fileNames = new JArray();
                var _filePaths = InternalUtils.GetAllNLogFileNameDesc(2);  //get log from all folders

                foreach (var fileName in _filePaths)
                {
                    // A path ending in \Manager\mgr.log leaves mgr.log as the attachment name.
                    var filePath = fileName.ToString().Split('\\'); // get each file path
                    _fileNames.Add(filePath[filePath.Length - 1]); // remove path only leave the file name
                }

                // Three slots follow the logs for the fixed text attachments: with 3 log
                // subfolders holding 2 files each, indices 0–5 hold logs and 6–8 hold the email,
                // description and stack trace.
                ErrorAttachmentLog[] logArr = new ErrorAttachmentLog[_fileNames.Count + 3];


                for (int i = 0; i < _fileNames.Count; i++)
                {
                    // FileShare.ReadWrite lets the file be opened while another process still has
                    // it open for writing.
                    var fs = new FileStream(_filePaths[i].ToString(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);                    

                    var reader = new StreamReader(fs);
                    string txtLog = reader.ReadToEnd();

                    // Index i matches in both arrays because _fileNames was filled from _filePaths
                    // in the same order.
                    logArr[i] = ErrorAttachmentLog.AttachmentWithBinary(Encoding.UTF8.GetBytes(txtLog), _fileNames[i].ToString(), "text/plain");

                    reader.Close();
                    fs.Close();

                }

                //add other attachment
                logArr[_fileNames.Count] = ErrorAttachmentLog.AttachmentWithText(emailReceiver, "UserInfo.txt");
                logArr[_fileNames.Count+1] = ErrorAttachmentLog.AttachmentWithText(userDesc, "UserDesc.txt");
                logArr[_fileNames.Count + 2] = ErrorAttachmentLog.AttachmentWithText(_exceptionStackTrace.ToString(), "StackTrace.txt");


                // The exception is never thrown; it only carries the extracted log message as the
                // error's text alongside the attachments.
                Crashes.TrackError(_sendingException, null, logArr);
            }

            return true;
        }

        #region GET IP Info
        internal static string GetCurrentPublicIPAddr()
        {
            // IPAddress.Parse throws if the trimmed response body is not an address, so an
            // unexpected reply fails this call.
            return IPAddress.Parse(new WebClient().DownloadString("http://icanhazip.com").Replace("\\r\\n", "").Replace("\\n", "").Trim()).ToString().Trim();
        }

        internal static string GetCurrentCountryCode(string externalIp)
        {
            var request = (HttpWebRequest)WebRequest.Create("https://api.iplocation.net/?ip=" + externalIp ?? "");
            request.ContentType = "application/json";
            request.Method = "POST";
            request.KeepAlive = true;

            var response = request.GetResponse();

            JObject _response = new JObject();

            using (var streamReader = new StreamReader(response.GetResponseStream()))
            {
                _response = JObject.Parse(streamReader.ReadToEnd());
            }

            // A missing country_code2 field gives null from the indexer, so ToString throws here.
            return _response["country_code2"].ToString();
        }
        #endregion


        internal static void GenerateCrash()
        {
            // Reached only from the hidden crash button on MainForm.
            Crashes.GenerateTestCrash();
        }
    }
}
