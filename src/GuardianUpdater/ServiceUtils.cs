/*
 * Wraps ServiceController and installutil to stop, start, restart, install, find and query Windows
 * services by name. Each stop/start helper blocks until the target status is reached or the
 * timeout passes. It logs and rethrows any failure and disposes its controller in finally.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;

namespace GuardianUpdater
{
    public static class ServiceUtils
    {
        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                // TickCount is read before stopping so the start phase gets only what remains of
                // one shared timeout. The unchecked int subtraction stays correct even if the tick
                // counter wraps.
                int startTick = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // Stop throws InvalidOperationException if the service is already stopped, so
                // restarting a stopped service fails before it is started.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int stoppedTick = Environment.TickCount;
                // Example: timeoutMilliseconds 10000 and a stop that takes 3000 ms leave 7000 ms
                // for the service to reach Running.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stoppedTick - startTick));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (System.Exception e)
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

        /// <summary>
        /// Start fails with InvalidOperationException for a missing or already running service;
        /// that is logged and rethrown like a timeout.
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
            catch (System.Exception e)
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

        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (System.Exception e)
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

        

        public static void InstallServiceThroughCmd(string serviceExeLocation)
        {
            Process cmdProcess = new Process();
            ProcessStartInfo cmdStartInfo = new ProcessStartInfo();
            cmdStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            // installutil is run from the fixed .NET Framework 4 path without a shell. Its exit
            // code is not read, so this returns once it exits, whatever the outcome.
            cmdStartInfo.FileName = @"C:\windows\microsoft.net\framework\v4.0.30319\installutil.exe";
            cmdStartInfo.UseShellExecute = false;
            // Double quotes are stripped from the path before it is wrapped in quotes, and null
            // becomes empty. C:\Svc\a"b.exe becomes /i "C:\Svc\ab.exe".
            cmdStartInfo.Arguments = $"/i \"{(serviceExeLocation ?? string.Empty).Replace("\"", string.Empty)}\"";
            cmdProcess.StartInfo = cmdStartInfo;
            cmdProcess.Start();
            cmdProcess.WaitForExit();
            cmdProcess.Dispose();
        }

        public static bool DoesServiceExist(string serviceName)
        {
            // Compares ServiceName exactly and case-sensitively against every service on the local
            // machine.
            return ServiceController.GetServices(Environment.MachineName).FirstOrDefault(s => s.ServiceName == serviceName) !=null;
        }

        /// <summary>
        /// Maps the controller's status onto ServiceStatus, with ContinuePending and PausePending
        /// both becoming StatusChanging. For a service that doesn't exist, Status throws, and
        /// nothing here catches it.
        /// </summary>
        internal static ServiceStatus CheckServiceStatus(string serviceName)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                switch (service.Status)
                {
                    case ServiceControllerStatus.Running:
                        return ServiceStatus.Running;
                    case ServiceControllerStatus.Stopped:
                        return ServiceStatus.Stopped;
                    case ServiceControllerStatus.Paused:
                        return ServiceStatus.Paused;
                    case ServiceControllerStatus.StopPending:
                        return ServiceStatus.StopPending;
                    case ServiceControllerStatus.StartPending:
                        return ServiceStatus.StartPending;
                    default:
                        return ServiceStatus.StatusChanging;
                }
            }
        }

        /// <summary>
        /// Nested in ServiceUtils, so outside code refers to it as ServiceUtils.ServiceStatus.
        /// </summary>
        public enum ServiceStatus
        {
            Running,
            Stopped,
            Paused,
            StopPending,
            StartPending,
            StatusChanging
        }
        
    }
}
