using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace GuardianUpdateChecker
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            string exeFolder = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                JObject configs = JObject.Parse(File.ReadAllText(Path.Combine(exeFolder, "config.json")));
                GServer.SetConfig(configs);

                AppCenter.Start(configs["Common"]["MsAppCenterKey"].ToString(), typeof(Analytics), typeof(Crashes));
                Crashes.SetEnabledAsync(true);

                JToken logFile = configs["UpdateChecker"]["LogFile"];
                LoggingConfiguration logConfig = new LoggingConfiguration();
                FileTarget fileTarget = new FileTarget("GuardianUpdateChecker")
                {
                    FileName = Path.Combine(exeFolder, configs["Common"]["LogFolderName"].ToString(), logFile["FolderName"].ToString(), logFile["NamePrefix"] + ".${shortdate}.log"),
                    Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}",
                    CreateDirs = true,
                    Encoding = System.Text.Encoding.UTF8
                };
                logConfig.AddRule(LogLevel.FromString(logFile["Level"].ToString()), LogLevel.Fatal, fileTarget);
                LogManager.Configuration = logConfig;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FormMain(args));
            }
            catch (Exception e)
            {
                Logger log = LogManager.GetCurrentClassLogger();
                log.Error(e.Message);
                log.Error(e.StackTrace);

                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(exeFolder, "GuardianCrashReporter.exe"), "updatechecker");
                using (Process crashReporter = Process.Start(startInfo))
                {
                    crashReporter.WaitForExit();
                }
                throw;
            }
        }
    }
}
