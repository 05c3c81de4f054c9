using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using GuardianUpdateChecker;
using MFAUtils;
using Newtonsoft.Json.Linq;

namespace GuardianTests
{
    // TrayDriver.exe <config.json> <menu item>: clicks the item of a tray form and prints the check interval.
    // The clicked checks show balloons from background threads, which Mono's X11 driver serves only in a process of their own.
    // TrayDriver.exe <config.json> mfa <provider|none|guardianid <index>> [button...]: runs a GuardianMFA window as its Program does, in a process
    // whose one UI thread gets the window's await continuations (Mono posts them to the first UI thread of a process) and from a folder that holds
    // the QR logo (Application.StartupPath). Chooses the Guardian ID at <index>, clicks the buttons 2 s apart, closes the boxes that open,
    // and prints what it shows: "qr <qrId> <decoded QR code>", "ids <id,id>", "box <title>|<text on one line>", "closed <countdown>".
    // TrayDriver.exe <config.json> updater [argument]: runs GuardianUpdater's Main from the working directory's copy of this driver, closes each
    // updater window that opens and prints "window" for it, then "done".
    static class TrayDriver
    {
        static void Main(string[] args)
        {
            // args[0] is always the config path; args[1] picks the mode.
            if (args[1] == "mfa")
            {
                RunMFAForm(args);
                return;
            }
            if (args[1] == "updater")
            {
                // A Forms timer ticks on this thread's message loop, so only while the Main below
                // pumps one.
                var windows = new Timer { Interval = 500 };
                windows.Tick += (sender, e) =>
                {
                    foreach (var window in Application.OpenForms.OfType<GuardianUpdater.FrmCheck>().Where(f => f.Visible).ToList())
                    {
                        Console.WriteLine("window");
                        window.Close();
                    }
                };
                windows.Start();
                // Arguments after the mode go to the updater's Main unchanged.
                typeof(GuardianUpdater.FrmCheck).Assembly.GetType("GuardianUpdater.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { args.Skip(2).ToArray() });
                Console.WriteLine("done");
                Exit();
            }
            // This GServer's SetConfig is non-public, hence reflection.
            typeof(FormMain).Assembly.GetType("GuardianUpdateChecker.GServer").GetMethod("SetConfig", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { JObject.Parse(File.ReadAllText(args[0])) });
            var form = new FormMain(new[] { "updatecomplete" });
            // args[1] is the name of the menu item's private field.
            Field<ToolStripMenuItem>(form, args[1]).PerformClick();
            // Example: thirtySecondToolStripMenuItem prints 30000.
            Console.WriteLine(form.checkTimeGap);
            Exit();
        }

        static void RunMFAForm(string[] args)
        {
            GServer.SetConfig(JObject.Parse(File.ReadAllText(args[0])));
            var boxes = new Timer { Interval = 200 };
            boxes.Tick += (sender, e) =>
            {
                foreach (var box in Application.OpenForms.OfType<MessageBoxForm>().Where(f => f.Visible).ToList())
                {
                    // Newlines become spaces, so each box is one line of output.
                    Console.WriteLine("box " + Field<Label>(box, "FormTitle").Text + "|" + Field<Label>(box, "InfoContx").Text.Replace('\n', ' '));
                    box.Close();
                }
            };
            boxes.Start();
            var deadline = new Timer { Interval = 90000 };
            deadline.Tick += (sender, e) => Exit(); // a window that never closes
            deadline.Start();
            // For guardianid the first of these is the index, not a button.
            var clicks = new Queue<string>(args.Skip(3));
            Form form;
            if (args[2] == "guardianid")
            {
                form = new SelectUserKey();
                var list = Field<ListBox>(form, "UserKeyList");
                Console.WriteLine("ids " + string.Join(",", list.Items.Cast<string>()));
                list.SelectedIndex = int.Parse(clicks.Dequeue());
            }
            else
            {
                form = new QRCodeForm(args[2] == "provider" ? new[] { "provider" } : new string[0]);
                var qrCode = Field<PictureBox>(form, "QRCodeBoxOuter").Image as Bitmap;
                // Prints an empty code when there is no image or ZXing cannot read it.
                Console.WriteLine("qr " + Field<string>(form, "qrId") + " " + (qrCode == null ? "" : new ZXing.BarcodeReader().Decode(qrCode)?.Text));
            }
            form.FormClosed += (sender, e) => Console.WriteLine("closed " + (form is QRCodeForm ? Field<Label>(form, "TimeoutLabel").Text : ""));
            var steps = new Timer { Interval = 2000 };
            steps.Tick += (sender, e) =>
            {
                if (clicks.Count > 0)
                {
                    Field<Button>(form, clicks.Dequeue()).PerformClick();
                }
            };
            // Clicks start only once the window is shown, one every 2 s.
            form.Shown += (sender, e) => steps.Start();
            // A form that closed itself while being built is not run.
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
            Exit();
        }

        // Ends this process by its pid once it has printed: Environment.Exit can hang in Mono while a thread-pool worker is busy.
        static void Exit()
        {
            Process.GetCurrentProcess().Kill();
        }

        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }
    }
}
