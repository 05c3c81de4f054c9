using System;
using System.IO;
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
        internal static readonly string BinDir = Path.GetDirectoryName(typeof(InstallFolderTest).Assembly.Location);
        internal static readonly JObject Config = JObject.Parse(File.ReadAllText(Path.Combine(BinDir, "config.json")));
        private readonly string home = Environment.CurrentDirectory;
        internal readonly string Dir = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));

        protected InstallFolderTest()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("APPCENTER_REPORTS", Path.Combine(Dir, "reports"));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = home;
            Directory.Delete(Dir, true);
        }

        protected void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, path)));
            File.WriteAllText(Path.Combine(Dir, path), text);
        }

        protected static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }

    // The local server service, started in this process as the service host starts it, on ports of its own.
    public sealed class TestLocalServer : GuardianLocalServerSvrc
    {
        private static int nextPort = 20000 + new Random().Next(20000);

        public JObject Config { get; private set; }

        public static JObject WriteConfig(string dir)
        {
            var config = (JObject)InstallFolderTest.Config.DeepClone();
            var port = Interlocked.Add(ref nextPort, 2);
            config["Common"]["LocalServerAddress"] = "tcp://127.0.0.1:" + port;
            config["LocalServer"]["Basic"]["UpdaterRespAddress"] = config["UpdateChecker"]["Basic"]["UpdaterRespAddress"] = "tcp://127.0.0.1:" + (port + 1);
            File.WriteAllText(Path.Combine(dir, "config.json"), config.ToString());
            return config;
        }

        public static TestLocalServer Start(string dir)
        {
            var config = WriteConfig(dir);
            var server = new TestLocalServer { Config = config };
            server.OnStart(new string[0]);
            return server;
        }

        public string UpdateCheckerAddress => Config["UpdateChecker"]["Basic"]["UpdaterRespAddress"].ToString();

        public void StopService() => OnStop();

        public JObject Ask(string request)
        {
            return Ask(Config, request);
        }

        public static JObject Ask(JObject config, string request)
        {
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
}
