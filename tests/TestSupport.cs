using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using GuardianLocalServerSrvc;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuardianTests
{
    // Each test runs in a fresh folder, as the programs run from their install folder.
    public abstract class InstallFolderTest : IDisposable
    {
        /// <summary>
        /// Where the build puts the programs, TrayDriver.exe and config.json.
        /// </summary>
        internal static readonly string BinDir = Path.GetDirectoryName(typeof(InstallFolderTest).Assembly.Location);
        /// <summary>
        /// Read once as a template; WriteConfig changes only deep clones of it.
        /// </summary>
        internal static readonly JObject Config = JObject.Parse(File.ReadAllText(Path.Combine(BinDir, "config.json")));
        /// <summary>
        /// The current directory and the variables set below belong to the whole process, which is
        /// why tests here run one at a time.
        /// </summary>
        private readonly string home = Environment.CurrentDirectory;
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));

        protected InstallFolderTest()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            // Points into Dir, so whatever lands there is deleted with the folder.
            Environment.SetEnvironmentVariable("APPCENTER_REPORTS", Path.Combine(Dir, "reports"));
        }

        public void Dispose()
        {
            // Restored first, so the process is not left standing in the folder being deleted.
            Environment.CurrentDirectory = home;
            foreach (var lockFile in Directory.GetFiles(Dir, "*.lock")) // a service that did not stop would spin once its folder is gone
            {
                // Each lock file holds the pid of a service started by mono-service.
                Process.Start("kill", "-KILL " + File.ReadAllText(lockFile).Trim()).WaitForExit();
            }
            Directory.Delete(Dir, true);
        }

        // The install folder: the programs as the build puts them.
        protected void Install()
        {
            // config.json is not copied; each test writes its own.
            foreach (var file in Directory.GetFiles(BinDir).Where(f => f.EndsWith(".exe") || f.EndsWith(".dll")))
            {
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)), true);
            }
        }

        protected void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, path)));
            File.WriteAllText(Path.Combine(Dir, path), text);
        }

        // The processes whose command line holds these words (Mono lists every program as mono-sgen), started by the parent (0: by any).
        internal static List<int> Pids(string commandLine, int parent)
        {
            // Numeric /proc entries are processes. cmdline separates arguments with NULs, and
            // replacing them lets multi-word patterns such as "GuardianCrashReporter.exe startup"
            // match. stat is split after the last ')' because the command name may contain spaces:
            // ") S 1234 …" gives ["", "S", "1234", …], so index 2 is the parent pid.
            return Directory.GetDirectories("/proc").Where(p => Path.GetFileName(p).All(char.IsDigit) && ReadOrEmpty(p + "/cmdline").Replace('\0', ' ').Contains(commandLine)
                && (parent == 0 || ReadOrEmpty(p + "/stat").Split(')').Last().Split(' ')[2] == parent.ToString())).Select(p => int.Parse(Path.GetFileName(p))).ToList();
        }

        // The first such process, once it runs.
        protected static Process WaitForProcess(string commandLine, int parent)
        {
            List<int> pids = null;
            WaitFor(() => (pids = Pids(commandLine, parent)).Count > 0);
            // WaitFor fails the test before this point if nothing was found, so pids[0] exists
            // here.
            return Process.GetProcessById(pids[0]);
        }

        private static string ReadOrEmpty(string path)
        {
            try
            {
                // A process can exit between the listing and the read.
                return File.ReadAllText(path);
            }
            catch (Exception)
            {
                return "";
            }
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // Up to 300 × 100 ms = 30 s, then one last check that fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        protected static T Field<T>(object owner, string name)
        {
            // A renamed field makes GetField return null, and this line then throws
            // NullReferenceException.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }

    // The local server service, started in this process as the service host starts it, on ports of its own.
    public sealed class TestLocalServer : GuardianLocalServerSvrc
    {
        /// <summary>
        /// A random start in 20000–39999 keeps runs from meeting on old ports; each server takes
        /// two.
        /// </summary>
        private static int nextPort = 20000 + new Random().Next(20000);

        // The service's socket loop holds a pool thread, as in its own process; here the test and the phone wait beside it, and Mono's pool
        // (at first one thread a core) adds threads only every few hundred ms: on two cores the websocket's callbacks came too late.
        static TestLocalServer()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        public JObject Config { get; private set; }

        public static JObject WriteConfig(string dir, string guardianHost = null)
        {
            // Cloned so the shared template stays unchanged.
            var config = (JObject)InstallFolderTest.Config.DeepClone();
            if (guardianHost != null)
            {
                config["Common"]["GuardianHostAddress"] = guardianHost;
                config["LocalServer"]["Basic"]["WebsocketAuthTimeout"] = config["LocalServer"]["Basic"]["QRAuthTimeout"] = "6000";
            }
            // Interlocked.Add returns the new value: the server gets port and the update responder
            // gets port + 1.
            var port = Interlocked.Add(ref nextPort, 2);
            config["Common"]["LocalServerAddress"] = "tcp://127.0.0.1:" + port;
            // Both sections get the same address, so the server and the update checker meet there.
            config["LocalServer"]["Basic"]["UpdaterRespAddress"] = config["UpdateChecker"]["Basic"]["UpdaterRespAddress"] = "tcp://127.0.0.1:" + (port + 1);
            // Written to dir, the folder the programs are started in.
            File.WriteAllText(Path.Combine(dir, "config.json"), config.ToString());
            return config;
        }

        public static TestLocalServer Start(string dir, string guardianHost = null)
        {
            var config = WriteConfig(dir, guardianHost);
            var server = new TestLocalServer { Config = config };
            // No arguments, as the service host passes none.
            server.OnStart(new string[0]);
            return server;
        }

        public string UpdateCheckerAddress => Config["UpdateChecker"]["Basic"]["UpdaterRespAddress"].ToString();

        // Stops as the service host does, once the socket loop has let go of its socket: a NetMQ socket disposed under a
        // receive that waits in another thread can leave that thread spinning, which the service process ends but this one does not.
        public void StopService()
        {
            ((CancellationTokenSource)typeof(GuardianLocalServerSvrc).GetField("serverCts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this)).Cancel();
            using (var client = new RequestSocket(Config["Common"]["LocalServerAddress"].ToString()))
            {
                client.SendFrame("{\"path\":\"/usersAll\"}"); // the last request the loop serves
                // Reply or not within 5 s, OnStop follows.
                client.TryReceiveFrameString(TimeSpan.FromSeconds(5), out _);
            }
            OnStop();
        }

        public JObject Ask(string request)
        {
            return Ask(Config, request);
        }

        public static JObject Ask(JObject config, string request)
        {
            // A request socket must alternate send and receive, so each request gets a new socket,
            // and a timed-out one is simply dropped.
            using (var client = new RequestSocket(config["Common"]["LocalServerAddress"].ToString()))
            {
                client.SendFrame(request);
                string reply;
                Assert.True(client.TryReceiveFrameString(TimeSpan.FromSeconds(20), out reply));
                return JObject.Parse(reply);
            }
        }

        public static string User(string userId, string guardianId, string token = "tok", string path = "/addUser")
        {
            return new JObject { ["path"] = path, ["domain"] = "PC1", ["userId"] = userId, ["displayName"] = userId + " name", ["guardianId"] = guardianId, ["token"] = token }.ToString();
        }
    }

    // The update web server (IIS): serves the files put into it, 404 for the others.
    public sealed class TestUpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly string Address = "http://localhost:" + (40000 + new Random().Next(10000));

        public TestUpdateServer()
        {
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            // A background thread, so it never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Offer(string version, string url = "http://localhost/GuardianForWindows.zip")
        {
            lock (Files)
            {
                // Files is locked because Serve reads it on its own thread.
                Files["/version.xml"] = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><GuardianForWindows><version>" + version + "</version><url>" + url + "</url></GuardianForWindows>");
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    // GetContext throws once Stop has been called.
                    return; // stopped
                }
                byte[] body;
                lock (Files)
                {
                    // AbsolutePath leaves out the query string, so "/version.xml?x" still matches.
                    context.Response.StatusCode = Files.TryGetValue(context.Request.Url.AbsolutePath, out body) ? 200 : 404;
                }
                context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
