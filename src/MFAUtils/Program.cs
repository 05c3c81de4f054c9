/*
 * Loads config.json from the executable's folder, passes it to GServer, starts App Center
 * analytics and crash reporting, and builds an NLog daily file target whose minimum level comes
 * from the same config. It then exits if another process with the same name is running. Otherwise
 * it opens one form chosen by the first command-line argument. Any exception is logged, the crash
 * reporter is run hidden and waited for, and the exception is rethrown. CloseMessageFilter
 * consumes WM_CLOSE messages from the message loop and closes the QR form if one exists.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MFAUtils.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using NLog;
using NLog.Targets;

namespace MFAUtils
{
    static class Program
    {
        /// <summary>
        /// Shared with CloseMessageFilter. It is set only on the no-argument and PROVIDER paths;
        /// otherwise it stays null and the filter just swallows the message.
        /// </summary>
        static QRCodeForm m_QRCodeForm;
        static MessageBoxForm m_messageBox;

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // A missing file or bad JSON goes straight to the catch block. GServer gets the
                // config before any form is constructed.
                JObject params_config = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), @"config.json")));
                GServer.SetConfig(params_config);

                AppCenter.Start(params_config["Common"]["MsAppCenterKey"].ToString(), typeof(Analytics), typeof(Crashes));
                Crashes.SetEnabledAsync(true);

                // Path is exe dir, then Common.LogFolderName, then MFAUtils.LogFile.FolderName,
                // then NamePrefix + ".${shortdate}.log". NLog expands ${shortdate}, so a new file
                // is started each day.
                string logFileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), params_config["Common"]["LogFolderName"].ToString(), params_config["MFAUtils"]["LogFile"]["FolderName"].ToString(), params_config["MFAUtils"]["LogFile"]["NamePrefix"] + ".${shortdate}.log");
                var config = new NLog.Config.LoggingConfiguration();
                var logfile = new FileTarget("GuardianMFA")
                {
                    FileName = logFileName,
                    Layout = "${longdate}|${level:uppercase=true}|${threadid}|${logger} - ${message}",
                    CreateDirs = true,
                    Encoding = System.Text.Encoding.UTF8
                };

                // The match ignores case. Each rule covers the chosen level up to Fatal. Any other
                // value, such as "FATAL" or a typo, logs Fatal only.
                switch (params_config["MFAUtils"]["LogFile"]["Level"].ToString().ToUpper())
                {
                    case "TRACE":
                        config.AddRule(LogLevel.Trace, LogLevel.Fatal, logfile);
                        break;

                    case "DEBUG":
                        config.AddRule(LogLevel.Debug, LogLevel.Fatal, logfile);
                        break;

                    case "INFO":
                        config.AddRule(LogLevel.Info, LogLevel.Fatal, logfile);
                        break;

                    case "WARN":
                        config.AddRule(LogLevel.Warn, LogLevel.Fatal, logfile);
                        break;

                    case "ERROR":
                        config.AddRule(LogLevel.Error, LogLevel.Fatal, logfile);
                        break;

                    default:
                        config.AddRule(LogLevel.Fatal, LogLevel.Fatal, logfile);
                        break;
                }

                LogManager.Configuration = config;

                // Set before any form runs, so later ServicePointManager-based HTTP calls use TLS
                // 1.2.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                string thisprocessname = Process.GetCurrentProcess().ProcessName;

                // The count includes this process, so a result above 1 means another copy with the
                // same name is already running. This one then quits before showing any UI.
                if (Process.GetProcesses().Count(p => p.ProcessName == thisprocessname) > 1)
                {
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Installed before Application.Run so it filters this thread's message loop for
                // every form below.
                Application.AddMessageFilter(new CloseMessageFilter());
                // Matching is case-insensitive. No argument and PROVIDER both open QRCodeForm,
                // which treats an empty array as a request for its default QR content. Any
                // unrecognised argument is shown as an rtCode error in the message box.
                if (args.Length < 1)
                {
                    m_QRCodeForm = new QRCodeForm(args);
                    Application.Run(m_QRCodeForm);
                }
                else
                {
                    if(args[0].ToUpper() == "PROVIDER")
                    {
                        m_QRCodeForm = new QRCodeForm(args);
                        Application.Run(m_QRCodeForm);
                    }
                    else if(args[0].ToUpper() == "OTP")
                    {
                        Application.Run(new OTPForm());
                    } 
                    else if(args[0].ToUpper() == "GUARDIANID")
                    {
                        Application.Run(new SelectUserKey());
                    }
                    else
                    {
                        m_messageBox = new MessageBoxForm();
                        m_messageBox.SetRtCodeErrorMessage(args[0]);
                        Application.Run(m_messageBox);
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger is fetched here because the failure may have happened before
                // LogManager.Configuration was assigned.
                Logger log;
                log = NLog.LogManager.GetCurrentClassLogger();
                log.Error(ex.Message);
                log.Error(ex.StackTrace);

                ProcessStartInfo startinfo = new ProcessStartInfo();
                startinfo.Arguments = " mfautils ";
                // Rebuilds the entry assembly's folder by joining every segment except the last,
                // each followed by a backslash. For example, C:\App\MFAUtils.exe becomes
                // "C:\App\".
                String[] executingPath = System.Reflection.Assembly.GetEntryAssembly().Location.Split('\\');
                string filepath = "";
                for (int i = 0; i < executingPath.Length - 1; i++)
                    filepath = filepath + executingPath[i] + "\\";
                startinfo.FileName = Path.Combine(filepath, "GuardianCrashReporter.exe");
                startinfo.WindowStyle = ProcessWindowStyle.Hidden;
                startinfo.CreateNoWindow = true;
                // Blocks until the reporter exits. The bare throw then rethrows the original
                // exception with its stack trace.
                using (Process exeProcess = Process.Start(startinfo))
                {
                    exeProcess.WaitForExit();
                }

                throw;
            }
        }
        /// <summary>
        /// Returning true stops the message from being dispatched. Every other message returns
        /// false and is dispatched normally.
        /// </summary>
        [System.Security.Permissions.SecurityPermission(
System.Security.Permissions.SecurityAction.LinkDemand,
Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
        private class CloseMessageFilter : IMessageFilter
        {
            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == (0x0010))      // WM_CLOSE
                {
                    // Closing the form runs its FormClosing/FormClosed handlers. When no QR form
                    // exists, WM_CLOSE is still consumed.
                    if (m_QRCodeForm != null)
                        { m_QRCodeForm.Close(); }
                    return true;
                }
                return false; // Allow the message to go to the filter pipeline.
            }
        }
    }
}
