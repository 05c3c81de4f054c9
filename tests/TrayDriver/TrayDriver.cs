using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GuardianUpdateChecker;
using Newtonsoft.Json.Linq;

namespace GuardianTests
{
    // TrayDriver.exe <config.json> <menu item>: clicks the item of a tray form and prints the check interval.
    // The clicked checks show balloons from background threads, which Mono's X11 driver serves only in a process of their own.
    static class TrayDriver
    {
        static void Main(string[] args)
        {
            typeof(FormMain).Assembly.GetType("GuardianUpdateChecker.GServer").GetMethod("SetConfig", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { JObject.Parse(File.ReadAllText(args[0])) });
            var form = new FormMain(new[] { "updatecomplete" });
            ((ToolStripMenuItem)typeof(FormMain).GetField(args[1], BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).PerformClick();
            Console.WriteLine(form.checkTimeGap);
            Environment.Exit(0);
        }
    }
}
