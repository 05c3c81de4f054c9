/*
 * Entry point: reads config.json next to the executable, passes it to InternalUtils.SetConfig,
 * starts a two-minute exit timer, routes NLog to a daily file, starts App Center and shows
 * MainForm for the component given as the first argument. SetConfig must come before the log path
 * is built because it supplies the folder and prefix names. Any failure is logged, sent to App
 * Center and rethrown.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CrashReporter
{
    internal static class Program
    {

       
        [STAThread]
        static void Main(string[] args)
        {
            try
            {

                // A missing or malformed config.json throws here, before logging is configured.
                var cfgObj = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath),"config.json")));

                
                InternalUtils.SetConfig(cfgObj);

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Runs in the background, so the process exits after two minutes whatever the
                // dialogs are doing.
                SetTimeOut();

                // The ${shortdate} token makes NLog write one file per day, which keeps log names
                // sorting by date for the InternalUtils lookups.
                var logPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), InternalUtils.defLogFolderName,InternalUtils.logFolderName, InternalUtils.logFileNamePrefix + ".${shortdate}.log");


                //logConfig
                LoggingConfiguration logConfig = new LoggingConfiguration();

                // The |LEVEL| column and the " - " before the message are the markers
                // GetLastMessageInJObj searches for and splits on.
                var logFile = new NLog.Targets.FileTarget("GuardianCrashReporter")
                {
                    FileName = logPath,
                    CreateDirs = true,
                    Layout = new SimpleLayout("${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}"),
                    Encoding = Encoding.UTF8
                };

                //set log level
                switch (InternalUtils.logLevel.ToUpper())
                {
                    case "TRACE":
                        logConfig.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, logFile);
                        break;
                    case "DEBUG":
                        logConfig.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logFile);
                        break;
                    case "INFO":
                        logConfig.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, logFile);
                        break;
                    case "ERROR":
                        logConfig.AddRule(NLog.LogLevel.Error, NLog.LogLevel.Fatal, logFile);
                        break;
                    // Any other configured level, including WARN, logs from Debug upward.
                    default:
                        logConfig.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logFile);
                        break;
                }
                //assign config
                LogManager.Configuration = logConfig;

                // Reads the same key that SetConfig stores in InternalUtils.appCenterKey.
                AppCenter.Start(cfgObj["Common"]["MsAppCenterKey"].ToString(), typeof(Crashes), typeof(Analytics));
                Crashes.SetEnabledAsync(true);

                AppCenter.SetUserId(WindowsIdentity.GetCurrent().Name);

                // Launch startup form
                if (args.Length != 0)
                {
                    // With no arguments, Main returns without showing any window.
                    Application.Run(new MainForm(args[0]));
                }
            }
            catch (Exception e)
            {
                // If the failure happened before LogManager.Configuration was set, this logger has
                // no file target.
                var logger = LogManager.GetCurrentClassLogger();
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                Crashes.TrackError(e,new Dictionary<string, string>() { { "Component", "Crash Reporter" } });
                // A bare throw keeps the original stack trace after tracking.
                throw;
            }
        }

        //set 2 min time-out
        private static void SetTimeOut()
        {
            // Not awaited, so Main continues immediately while the delay runs.
            Task.Run(async () => { await SetTimeoutRoutine(); });
        }

        private static async Task SetTimeoutRoutine()
        {
            // 120000 ms is two minutes.
            await Task.Delay(120000);
            Application.Exit();
        }

        
    }

}
