/*
 * Startup for the updater: reads config.json beside the executable, starts App Center analytics
 * and crash reporting, gives the Updater section to GServerIIS and builds an NLog file logger. The
 * first argument selects a mode. "update" opens FrmCheck only if an update is found, then exits.
 * clean, extract, test and no argument all end by making sure the local server service runs and
 * opening FrmCheck. An exception from the mode work runs GuardianCrashReporter.exe, waits for it,
 * then rethrows.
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
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
namespace GuardianUpdater
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Setup up to the try block has no handler, so a missing config.json, bad JSON or a
            // missing key here ends the process without running the crash reporter.
            string _configFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "config.json");
            JObject _configs = JObject.Parse(File.ReadAllText(_configFilePath));

            AppCenter.Start((_configs["Common"]["MsAppCenterKey"]).ToString(), typeof(Analytics), typeof(Crashes));
            Crashes.SetEnabledAsync(true); // must set this to forward log data to App Center crash report

            // Runs before any GServerIIS.GetInstance call in this method.
            GServerIIS.SetConfig(JObject.FromObject(_configs["Updater"]));

            // Builds <exe folder>\<LogFolderName>\<FolderName>\<NamePrefix>.${shortdate}.log, and
            // NLog expands ${shortdate} per day, giving one file per day. A missing NamePrefix
            // yields just ".${shortdate}.log" through ?., while the other keys throw if absent.
            string infoLogFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), _configs["Common"]["LogFolderName"].ToString(), _configs["Updater"]["LogFile"]["FolderName"].ToString(), _configs["Updater"]["LogFile"]["NamePrefix"]?.ToString() + ".${shortdate}.log");

            // Step 1. Create configuration object 
            LoggingConfiguration config = new LoggingConfiguration();
            // Step 2. Create targets and add them to the configuration 
            FileTarget fileTarget = new FileTarget("GuardianUpdater")
            {
                FileName = infoLogFilePath,
                Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}",
                CreateDirs = true,
                Encoding = System.Text.Encoding.UTF8,
            };

            // Step 3. Set target properties 
            // Step 4. Define rules
            switch (_configs["Updater"]["LogFile"]["Level"].ToString().ToUpper())
            {
                // The level is matched upper-cased, so "warn" logs Warn through Fatal. Any
                // unlisted value, FATAL included, falls to default and keeps only Fatal.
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
                default:
                    config.AddRule(LogLevel.Fatal, LogLevel.Fatal, fileTarget, "*");
                    break;
            }
            // Step 5. Activate the configuration
            NLog.LogManager.Configuration = config;

            //force tls
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            try
            {
                if (args.Length > 0)
                {
                    // Both update branches return, skipping the health check and the visual-style
                    // setup below.
                    if (args[0].ToLower() == "update")
                    {
                        if (NeedUpdate())
                        {
                            Application.Run(new FrmCheck());
                            return;
                        }
                        else
                        {
                            return;
                        }

                    }else if(args[0].ToLower() == "clean")
                    {
                        GServerIIS.GetInstance().DeleteTempUpdateFolder();
                    }
                    else if (args[0].ToLower() == "extract")
                    {
                        GServerIIS _updaterInstance = GServerIIS.GetInstance();
                        // extract and test require args[1], and without it an
                        // IndexOutOfRangeException reaches the catch below. The registry step runs
                        // before DeleteAndMove.
                        _updaterInstance.SetNecessaryRegistryValue(args[1]);
                        _updaterInstance.DeleteAndMove(args[1]);
                    }
                    else if (args[0].ToLower() == "test")
                    {
                        GServerIIS _updaterInstance = GServerIIS.GetInstance();
                        _updaterInstance.SetNecessaryRegistryValue(args[1]);                    }
                }
                // Reached with no arguments, with an unrecognised first argument, or after clean,
                // extract or test.
                CheckLocalServerHealth();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FrmCheck());
            }
            catch (Exception e)
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.Arguments = " updater ";
                // Joins every backslash-separated segment but the last, so
                // C:\App\GuardianUpdater.exe gives "C:\App\".
                string[] executingPath = Assembly.GetEntryAssembly().Location.Split('\\');
                string guardianPluginFolderPath = "";

                for (int i = 0; i < executingPath.Length - 1; i++)
                {
                    guardianPluginFolderPath += executingPath[i] + "\\";
                }
                startInfo.FileName = Path.Combine(guardianPluginFolderPath, "GuardianCrashReporter.exe");
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Freeze the main EXE and wait for the crash reporter to finish
                    exeProcess.WaitForExit();
                }
                // Rethrows after the reporter exits, keeping the original stack trace, so the
                // process still ends in failure.
                throw;
            }
           
        }

        /// <summary>
        /// Any running process named GuardianLocalServerSrvc counts as healthy. Otherwise the
        /// service of that name is started with a 10-second wait, and errors are logged and
        /// rethrown to Main.
        /// </summary>
        public static void CheckLocalServerHealth()
        {
            Logger logger = LogManager.GetCurrentClassLogger();
            try
            {
                if (Process.GetProcessesByName("GuardianLocalServerSrvc").Length == 0)
                {
                    StartService("GuardianLocalServerSrvc", 10000);
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The Debug entry is written only when the configured level is TRACE or DEBUG.
        /// </summary>
        public static bool NeedUpdate()
        {
           
            var logger = LogManager.GetCurrentClassLogger();
            logger.Debug("Need update triggered");
            return GServerIIS.GetInstance().CheckForUpdate();
        }
        /// <summary>
        /// Waits up to timeoutMilliseconds for Running. A timeout, a missing service or one already
        /// running throws, is logged and rethrown, and the controller is disposed either way.
        /// </summary>
        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception e)
            {
                Logger logger = LogManager.GetCurrentClassLogger();
                logger.Error(e.Message);
                logger.Error(e.StackTrace);
                throw;
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}
