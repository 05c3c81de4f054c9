using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuardianTests
{
    // Each test runs in a fresh folder, as the programs run from their install folder.
    public abstract class InstallFolderTest : IDisposable
    {
        protected static readonly string BinDir = Path.GetDirectoryName(typeof(InstallFolderTest).Assembly.Location);
        protected static readonly JObject Config = JObject.Parse(File.ReadAllText(Path.Combine(BinDir, "config.json")));
        private readonly string home = Environment.CurrentDirectory;
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "guardian-test-" + Guid.NewGuid().ToString("N"));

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
}
