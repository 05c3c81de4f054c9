/*
 * Hosts the local server as a Windows service. The constructor reads config.json from the
 * executable's folder, hands it to Server, starts App Center crash reporting and builds an NLog
 * file target, all before the service manager calls OnStart. OnStart binds the shared Server
 * instance and runs its routine on the thread pool under a cancellation token. OnStop cancels that
 * token and then unbinds.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using System.Text;
using NLog;
using NLog.Common;
using NLog.Targets;
using NLog.Config;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace GuardianLocalServerSrvc
{
    public class GuardianLocalServerSvrc : ServiceBase
    {
        private Server server = Server.GetInstance();
        private CancellationTokenSource serverCts = null;
        private IContainer components;

        public GuardianLocalServerSvrc()
        {
            InitializeComponent();
            // Runs before OnStart, so configuration, crash reporting and logging are ready when
            // OnStart logs or reports; a missing or malformed config.json throws here, inside the
            // constructor.
            InitGuardianLocalServer();
        }
        protected override void OnStart(string[] args)
        {
            var logger = LogManager.GetCurrentClassLogger();
            try {
                server.Bind();
                StartServer();
            }
            catch (Exception ex)
            {

                logger.Error(ex.Message);
                logger.Error(ex.StackTrace);
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string>
                {
                    {"Component", "Local Server" }
                });
                // Rethrowing after logging and reporting makes the start fail visibly to the
                // service manager instead of leaving a running service with no server.
                throw;
            }
        }
        private void StartServer()
        {
            serverCts = new CancellationTokenSource();
            // Task.Run returns at once so OnStart does not block; the same token goes to Task.Run
            // and RunRoutine, so a cancel before the task is scheduled skips it entirely.
            Task.Run(async () => { await server.RunRoutine(serverCts.Token); }, serverCts.Token);
        }

        private void InitGuardianLocalServer()
        {
            string currentExecutableFile = System.Reflection.Assembly.GetEntryAssembly().Location;
            // Rebuilds the executable's folder by keeping every backslash-separated segment but
            // the last, each followed by a backslash, e.g. C:\svc\app.exe gives C:\svc\.
            string[] splitSlash = currentExecutableFile.Split('\\');
            string currentPath = "";
            for (int i = 0; i < splitSlash.Length - 1; i++)
            {
                currentPath += splitSlash[i] + "\\";
            }

            string configPath = System.IO.Path.Combine(currentPath, "config.json");

            JObject config = JObject.Parse(File.ReadAllText(configPath));
            Server.SetConfig(config);

            Microsoft.AppCenter.AppCenter.Start(config["Common"]["MsAppCenterKey"].ToString(), typeof(Microsoft.AppCenter.Analytics.Analytics), typeof(Microsoft.AppCenter.Crashes.Crashes));
            Microsoft.AppCenter.Crashes.Crashes.SetEnabledAsync(true);

            // The path is
            // folder\Common.LogFolderName\LocalServer.LogFile.FolderName\NamePrefix.${shortdate}.log;
            // NLog expands ${shortdate} per entry, giving one file per day, and a missing
            // NamePrefix leaves the name starting with the dot.
            string filename = System.IO.Path.Combine(currentPath, config["Common"]["LogFolderName"].ToString(),
                    config["LocalServer"]["LogFile"]["FolderName"].ToString(),
                    config["LocalServer"]["LogFile"]["NamePrefix"]?.ToString() + ".${shortdate}.log");

            LoggingConfiguration logConfig = new LoggingConfiguration();
            FileTarget fileTarget = new FileTarget("GuardianLocalServer") { FileName = filename, CreateDirs = true };
            fileTarget.Layout = @"${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}";
            fileTarget.Encoding = Encoding.UTF8;

            // The configured level is the lowest one written, up to Fatal; any other text, such as
            // WARNING, logs Fatal only.
            switch (config["LocalServer"]["LogFile"]["Level"].ToString().ToUpper())
            {
                case "TRACE": logConfig.AddRule(LogLevel.Trace, LogLevel.Fatal, fileTarget); break;
                case "DEBUG": logConfig.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget); break;
                case "INFO": logConfig.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget); break;
                case "WARN": logConfig.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget); break;
                case "ERROR": logConfig.AddRule(LogLevel.Error, LogLevel.Fatal, fileTarget); break;
                default: logConfig.AddRule(LogLevel.Fatal, LogLevel.Fatal, fileTarget); break;
            }

            LogManager.Configuration = logConfig;
            // Turns off NLog's automatic flush and shutdown at process exit.
            LogManager.AutoShutdown = false;
        }
        protected override void OnStop()
        {
            // Cancels the routine's token before unbinding, the reverse of the order used in
            // OnStart.
            serverCts.Cancel();
            server.UnBind();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "GuardianLocalServerSvrc";
        }
    }
}
