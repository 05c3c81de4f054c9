// Stand-in for the Windows service manager behind System.ServiceProcess.ServiceController, which throws
// NotImplementedException on Mono (non-Windows builds only). A service is <name>.exe in the working directory
// (the install folder); Start runs it under mono-service with the lock file <name>.lock there (nothing to do
// when it already runs), Stop sends SIGTERM to the pid in the lock file, Status reads it. Once the service has stopped
// (its lock file is gone), a host process of that pid that did not exit (Mono's shutdown can hang after OnStop) is killed.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, Paused = 7 }

    public class ServiceController : ComponentModel.Component
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string LockFile => Path.GetFullPath(ServiceName + ".lock");

        private int stoppedPid;

        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                if (File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Alive(pid))
                {
                    return ServiceControllerStatus.Running;
                }
                if (Alive(stoppedPid))
                {
                    Run("kill", "-KILL " + stoppedPid);
                }
                return Alive(stoppedPid) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped;
            }
        }

        private static bool Alive(int pid)
        {
            return pid > 0 && Directory.Exists("/proc/" + pid);
        }

        /// <summary>
        /// machineName is ignored in this stub, and only services with a lock file in the working
        /// directory are listed, unlike Windows, which lists every installed service on the named
        /// machine.
        /// </summary>
        public static ServiceController[] GetServices(string machineName)
        {
            return Directory.GetFiles(".", "*.lock").Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f))).ToArray();
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                return;
            }
            var folder = Directory.GetCurrentDirectory();
            Run("mono-service", "-l:\"" + LockFile + "\" -d:\"" + folder + "\" \"" + Path.Combine(folder, ServiceName + ".exe") + "\"");
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not started.");
            }
            stoppedPid = int.Parse(File.ReadAllText(LockFile).Trim());
            Run("kill", "-TERM " + stoppedPid);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                }
                Thread.Sleep(100);
            }
        }

        private static void Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
