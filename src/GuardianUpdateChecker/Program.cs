/*
 * Starts the update checker. It reads config.json from the executable's folder, starts App Center
 * analytics and crash reporting, passes the configuration to GServer, and sets up NLog to write a
 * daily file before running FormMain. Everything before the try block runs unguarded, so a missing
 * config file or key ends the process without the crash reporter. Inside the try, an exception is
 * logged, GuardianCrashReporter.exe is run with the argument updatechecker and awaited, and the
 * exception is then rethrown.
 */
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
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on its UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string _configFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "config.json");
            // A missing config.json or invalid JSON throws here, before any logging is configured.
            JObject _configs = JObject.Parse(File.ReadAllText(_configFilePath));

            AppCenter.Start((_configs["Common"]["MsAppCenterKey"]).ToString(), typeof(Analytics), typeof(Crashes));
            Crashes.SetEnabledAsync(true); // must set this to forward log data to App Center crash report

            GServer.SetConfig(_configs);

            // Builds the path exe folder\LogFolderName\FolderName\NamePrefix.${shortdate}.log;
            // NLog expands ${shortdate} on each write, giving one file a day. With no NamePrefix
            // key the ?. yields null and the file name starts with the dot.
            string infoLogFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), _configs["Common"]["LogFolderName"].ToString(), _configs["UpdateChecker"]["LogFile"]["FolderName"].ToString(), _configs["UpdateChecker"]["LogFile"]["NamePrefix"]?.ToString() + ".${shortdate}.log");

            // Step 1. Create configuration object 
            LoggingConfiguration config = new LoggingConfiguration();
            // Step 2. Create targets and add them to the configuration 
            FileTarget fileTarget = new FileTarget("GuardianUpdateChecker")
            {
                FileName = infoLogFilePath,
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}",
                CreateDirs = true,
                Encoding = System.Text.Encoding.UTF8,
            };

            // Step 3. Set target properties 
            // Step 4. Define rules
            switch (_configs["UpdateChecker"]["LogFile"]["Level"].ToString().ToUpper())
            {
                // The level is matched after uppercasing, so "info" also works. Each rule sends
                // that level and every level above it, up to Fatal, from all loggers ("*") to the
                // file.
                case "TRACE":
                    config.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget, "*");
                    break;
                case "DEBUG":
                    config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget, "*");
                    break;
                case "INFO":
                    config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, "*");
                    break;
                case "WARN":
                    config.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, "*");
                    break;
                case "ERROR":
                    config.AddRule(LogLevel.Error, LogLevel.Fatal, fileTarget, "*");
                    break;
                // FATAL and any unknown or misspelled level land here and log Fatal only.
                default:
                    config.AddRule(LogLevel.Fatal, LogLevel.Fatal, fileTarget, "*");
                    break;
            }
            // Step 5. Activate the configuration
            NLog.LogManager.Configuration = config;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FormMain(args));
            }
            catch (Exception e)
            {
                // The logger is named after this class and writes through the file target
                // configured above.
                Logger log = LogManager.GetCurrentClassLogger();
                log.Error(e.Message);
                log.Error(e.StackTrace);

                // The crash reporter runs from the executable's folder with updatechecker as its
                // only argument, and WaitForExit blocks until it exits.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GuardianCrashReporter.exe"), "updatechecker");
                using (Process crashReporter = Process.Start(startInfo))
                {
                    crashReporter.WaitForExit();
                }
                // throw; rethrows the same exception with its stack trace, so Main ends with it
                // unhandled only after the reporter has closed.
                throw;
            }
        }
    }
}
