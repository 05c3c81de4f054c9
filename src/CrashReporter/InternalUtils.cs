/*
 * Holds settings read from the JSON config in static fields, and finds and parses the log files
 * those settings point to. SetConfig must run once before anything else: it fills the
 * per-component folder and prefix dictionaries that the log lookups index into. The two file
 * finders both treat the last names in sorted order as the newest, so they rely on log names that
 * sort by date. GetLastMessageInJObj reads the newest log of one component and walks up from its
 * end to split the last ERROR entry into a message and the lines that follow it.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace CrashReporter
{
    class InternalUtils
    {
        
        /// <summary>
        /// Rejoins every path segment except the file name, keeping a trailing backslash:
        /// C:\App\Reporter.exe gives C:\App\.
        /// </summary>
        public static string GetExePathFromAssembly()
        {
            var exeLoc = Assembly.GetEntryAssembly().Location;

            var splitPath = exeLoc.Split('\\');
            exeLoc = "";

            for (int i = 0; i < splitPath.Length - 1; i++)
            {
                exeLoc += splitPath[i] + "\\";
            }

            return exeLoc;
        }

        public static string appCenterKey;

        public static string logFolderName;
        public static string logFileNamePrefix;
        public static string logLevel;

        public static string defLogFolderName;

        

        // config

        public static void SetConfig(JObject configObj)
        {
            // A missing section or key makes an indexer return null and the next lookup throw;
            // Dictionary.Add below also throws on a second call because the component keys would
            // repeat.
            appCenterKey = configObj["Common"]["MsAppCenterKey"].ToString();
            defLogFolderName = configObj["Common"]["LogFolderName"].ToString();

            logFolderName = configObj["CrashReport"]["LogFile"]["FolderName"].ToString();
            logFileNamePrefix = configObj["CrashReport"]["LogFile"]["NamePrefix"].ToString();
            logLevel = configObj["CrashReport"]["LogFile"]["Level"].ToString();

            folderPaths.Add(WindowsLogonComponent.LocalServer, configObj["LocalServer"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.LocalServer, configObj["LocalServer"]["LogFile"]["NamePrefix"].ToString());

            folderPaths.Add(WindowsLogonComponent.Manager, configObj["Manager"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.Manager, configObj["Manager"]["LogFile"]["NamePrefix"].ToString());

            folderPaths.Add(WindowsLogonComponent.Provider, configObj["Provider"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.Provider, configObj["Provider"]["LogFile"]["NamePrefix"].ToString());

            folderPaths.Add(WindowsLogonComponent.Updater, configObj["Updater"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.Updater, configObj["Updater"]["LogFile"]["NamePrefix"].ToString());

            folderPaths.Add(WindowsLogonComponent.UpdateChecker, configObj["UpdateChecker"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.UpdateChecker, configObj["UpdateChecker"]["LogFile"]["NamePrefix"].ToString());

            folderPaths.Add(WindowsLogonComponent.MFAUtils, configObj["MFAUtils"]["LogFile"]["FolderName"].ToString());
            namePrefixes.Add(WindowsLogonComponent.MFAUtils, configObj["MFAUtils"]["LogFile"]["NamePrefix"].ToString());

        }

        /// <summary>
        /// Computed once when the class is first used, so it reflects the entry assembly at that
        /// moment.
        /// </summary>
        public static string instLocation = GetExePathFromAssembly();

        /// <summary>
        /// Scans each immediate subfolder of the shared log folder and adds up to nNumber files per
        /// folder, last-sorted first: a folder holding a.log, b.log and c.log with nNumber 2 adds
        /// c.log then b.log.
        /// </summary>
        public static JArray GetAllNLogFileNameDesc(int nNumber)
        {
            JArray logPath = new JArray();

            var subFolders = Directory.GetDirectories(Path.Combine(instLocation, InternalUtils.defLogFolderName));

            foreach (var folder in subFolders)
            {
                var files = Directory.GetFiles(folder, "*.log");

                int n = nNumber;

                // Falls back to files of any extension when a folder has no .log files.
                if (files.Length == 0)
                {
                    files = Directory.GetFiles(folder);
                }
                Array.Sort(files);

                if (files.Length >= n)
                {
                    int j = files.Length - 1;
                    while (n > 0)
                    {
                        logPath.Add(files[j]);
                        j--;
                        n--;
                    }
                }
                else
                {
                    // With fewer than n files, every file is added in descending order, and an
                    // empty folder adds nothing.
                    for (int j = files.Length - 1; j >= 0; j--)
                    {
                        logPath.Add(files[j]);
                    }
                }

            }


            return logPath;
        }


        /// <summary>
        /// Same selection as GetAllNLogFileNameDesc, but for one component's folder and limited to
        /// names starting with its prefix; a component without a configured entry makes the
        /// dictionary lookup throw.
        /// </summary>
        public static JArray GetNLogFileNameDesc(int n, WindowsLogonComponent wlc)
        {
            JArray sub = new JArray();

            var folderName = Path.Combine(instLocation, InternalUtils.defLogFolderName, folderPaths[wlc]);

            var logPrefix = namePrefixes[wlc];

            var files = Directory.GetFiles(folderName, logPrefix + "*.log");

            if (files.Length == 0)
            {
                files = Directory.GetFiles(folderName);
            }
            Array.Sort(files);

            if (files.Length >= n)
            {
                int i = files.Length - 1;
                while (n > 0)
                {
                    sub.Add(files[i]);
                    i--;
                    n--;
                }
            }
            else
            {
                for (int i = files.Length - 1; i >= 0; i--)
                {
                    sub.Add(files[i]);
                }
            }

            return sub;
        }

        /// <summary>
        /// Keyed by component and filled only by SetConfig; namePrefixes uses the same keys.
        /// </summary>
        public static Dictionary<WindowsLogonComponent, string> folderPaths = new Dictionary<WindowsLogonComponent, string>();
        public static Dictionary<WindowsLogonComponent, string> namePrefixes = new Dictionary<WindowsLogonComponent, string>();

        /// <summary>
        /// Any failure, such as no log file or no ERROR line, is returned as the exception text in
        /// the same two keys, so callers always get msg and stackTrace.
        /// </summary>
        public static JObject GetLastMessageInJObj(WindowsLogonComponent wlc)
        {
            try
            {


                string stTrace = "";
                string exMsg = "";


                // Provider gets fixed placeholder text instead of a parsed log.
                if (wlc != WindowsLogonComponent.Provider)
                {
                    // Takes the single newest file; if there is none, indexing the empty array
                    // throws and the catch answers.
                    var logLines = File.ReadAllText((GetNLogFileNameDesc(1, wlc)[0]).ToString()).Split('\n');




                    int i = logLines.Length;
                    // Collects lines upward from the end until an ERROR line, so i finishes on the
                    // line just below that entry. For the lines "..|ERROR|.. - Msg", "..|ERROR|..
                    // - at A", "   at B", "" the loop gathers the last two, and i becomes 2.
                    for (int j = logLines.Length - 1; !logLines[j].Contains("ERROR"); j--)
                    {
                        stTrace = logLines[j] + '\n' + stTrace;
                        i = j;
                    }
                    i--;
                    stTrace = logLines[i] + '\n' + stTrace;
                    if (i > 0 && Array.FindLastIndex(logLines, i - 1, line => line.Contains("ERROR")) >= 0)
                    {
                        i--; // else a single error entry: its own line holds the message
                    }

                    // Gathers the lines between the previous ERROR entry and this one; when the
                    // line at i is itself an ERROR line, nothing is gathered.
                    for (int k = i; !logLines[k].Contains("ERROR"); k--)
                    {
                        exMsg = logLines[k] + '\n' + exMsg;
                        i = k;
                    }


                    if (exMsg.Length == 0)
                    {
                        exMsg = logLines[i];
                    }
                    var temp = exMsg.Split('-');
                    // Keeps the text after the last '-', which follows the logger name in the " -
                    // " layout set in Program: "..|ERROR|.. - Msg" gives "Msg".
                    exMsg = temp[temp.Length - 1].Trim();
                }
                else if (wlc == WindowsLogonComponent.Provider)
                {
                    exMsg = "Read the guardian Provider log";
                    stTrace = "not available";
                }
                else
                {
                    exMsg = "Restored from no internet connection";
                    stTrace = "not available";
                }

                JObject crashMsgObj = new JObject();
                crashMsgObj.Add("msg", exMsg);
                crashMsgObj.Add("stackTrace", stTrace);


                return crashMsgObj;
            }
            catch (Exception e)
            {
                JObject crashMsgObj = new JObject();
                crashMsgObj.Add("msg", e.ToString());
                crashMsgObj.Add("stackTrace", e.StackTrace);

                return crashMsgObj;
            }
        }


    }



}
