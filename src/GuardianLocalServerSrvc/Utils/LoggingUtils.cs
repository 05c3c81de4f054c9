/*
 * Writes messages to the console, to the NLog log, or to both, and masks account data before it
 * reaches the log. When a message embeds a JSON object, as in RES => [{...}], the text from the
 * first '{' to the last '}' is parsed and reduced. User lists keep only Domain, UserID and
 * DisplayName, and a data object holding a token keeps only userKey. The console copy written by
 * DebugOnBoth is the unmasked text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Linq;

namespace GuardianLocalServerSrvc.Utils
{
    class LoggingUtils
    {
        private static readonly NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each value maps onto one NLog call in DebugLogOnly: DEBUG to Debug, INFO to Info,
        /// WARNING to Warn, ERROR to Error, FATAL to Fatal.
        /// </summary>
        public enum LogLevel
        {
            DEBUG,
            INFO,
            WARNING,
            ERROR,
            FATAL
        }
        public static void DebugConsoleOnly(string message)
        {
             Console.WriteLine(message);
        }
        public static void DebugLogOnly(string message, LogLevel Level)
        {
            // Both markers must be present; text before the first '{' is kept as is, and anything
            // after the last '}', such as the closing ']', is dropped when the message is rebuilt.
            if (message.Contains("[{") && message.Contains("}]"))//For masking purpose
            {
                int startIndexJsonContent = message.IndexOf("{");
                int endIndexJsonContent = message.LastIndexOf("}");
                string jsonMsg = message.Substring(startIndexJsonContent, endIndexJsonContent - startIndexJsonContent + 1);
                // Starts empty, so text that does not parse fails every key check below and is
                // logged as extracted.
                JObject contentJson = new JObject();
                try
                {
                    contentJson = JObject.Parse(jsonMsg);
                }
                catch (JsonReaderException)
                {
                    // not one JSON object: nothing to mask
                }
                // A message whose object has a top-level path key is left unmasked.
                if (contentJson.ContainsKey("data") && !contentJson.ContainsKey("path"))
                {
                    if (contentJson["data"].HasValues)
                    {
                        if (contentJson["data"]["users"] != null)
                        {

                            JArray users = new JArray();
                            foreach (var user in contentJson["data"]["users"])
                            {
                                JObject UserJ = new JObject();
                                UserJ["Domain"] = user["Domain"];
                                UserJ["UserID"] = user["UserID"];
                                UserJ["DisplayName"] = user["DisplayName"];
                                users.Add(UserJ);
                            }
                            // Each user is rebuilt with three fields, so fields like Token and
                            // GuardianID from GetRelatedUsers output are left out of the log.
                            contentJson["data"]["users"] = users;
                            // ToString writes the JSON indented, so a masked message spans several
                            // lines.
                            jsonMsg = contentJson.ToString();

                        }
                        else
                        {
                            if (contentJson["data"]["token"] != null)
                            {
                                JObject data = new JObject()
                                {
                                    ["userKey"] = contentJson["data"]["userKey"]
                                };
                                // Replaces the whole data object, so every field but userKey,
                                // token included, is left out.
                                contentJson["data"] = data;
                                jsonMsg = contentJson.ToString();


                            }
                        }
                    }
                }
                message =  message.Substring(0, startIndexJsonContent) + jsonMsg;         
                
            }
            switch (Level)
            {
                case LogLevel.DEBUG:
                    log.Debug(message);
                    break;
                case LogLevel.INFO:
                     log.Info(message);
                    break;
                case LogLevel.WARNING:
                    log.Warn(message);
                    break;
                case LogLevel.ERROR:
                    log.Error(message);
                    break;
                case LogLevel.FATAL:
                    log.Fatal(message);
                    break;
                default:
                    log.Debug(message);
                    break;
            }
        }

        public static void DebugOnBoth(string message, LogLevel level)
        {
            DebugConsoleOnly(message);
            DebugLogOnly(message, level);
        }

    }
}
