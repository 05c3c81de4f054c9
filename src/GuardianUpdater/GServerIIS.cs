/*
 * Talks to the update server and installs what it sends. CheckForUpdate reads a version file and
 * stores the offered version and package URL in static fields. DownloadUpdate fetches that URL and
 * unpacks the zip into a temp folder. DeleteAndMove copies the unpacked files over the install
 * folder while the local server service is stopped, and SetNecessaryRegistryValue records the
 * install folder and version. SetConfig must run before CheckForUpdate, and CheckForUpdate before
 * DownloadUpdate, because each reads what the previous one stored.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Xml.Linq;

namespace GuardianUpdater
{
    // The update server (IIS): version.xml and the update package, a zip of the install folder.
    class GServerIIS
    {
        private const string RegistryLocation = @"SOFTWARE\Guardian\GuardianForWindows";
        private const string LocalServerService = "GuardianLocalServerSrvc";

        public static readonly string TempUpdateFolder = Path.Combine(Path.GetTempPath(), "GuardianForWindowsUpdate");

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created by the static initializer, so every GetInstance call returns this one object;
        /// all the state it uses lives in static fields.
        /// </summary>
        private static readonly GServerIIS server = new GServerIIS();
        private static string iisAddress;
        private static string xmlDB;

        /// <summary>
        /// The four-part version of the assembly running this code, such as 1.4.0.0.
        /// </summary>
        public static readonly Version installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
        public static Version offeredVersion;
        public static string packageUrl;

        internal static void SetConfig(JObject updaterConfig)
        {
            iisAddress = updaterConfig["Basic"]["IISAddress"].ToString();
            xmlDB = updaterConfig["Basic"]["XmlDB"].ToString();
        }

        public static GServerIIS GetInstance()
        {
            return server;
        }

        // <GuardianForWindows><version>…</version><url>…</url></GuardianForWindows>
        public bool CheckForUpdate()
        {
            try
            {
                // The URL is plain concatenation, so IISAddress must end with a slash or XmlDB
                // must start with one, as in "<server>/updates/" + "version.xml".
                XElement offer = XDocument.Load(iisAddress + xmlDB).Root;
                offeredVersion = new Version(offer.Element("version").Value);
                packageUrl = offer.Element("url").Value;
            }
            catch (Exception e)
            {
                log.Error(e.Message);
                log.Error(e.StackTrace);
                // Any failure is logged and counts as no update: an unreachable server, a missing
                // version or url element, or an unparsable version.
                return false;
            }
            log.Debug("Installed " + installedVersion + ", offered " + offeredVersion);
            return installedVersion.CompareTo(offeredVersion) < 0;
        }

        public void DownloadUpdate()
        {
            // Clears the previous unpack first, because ExtractToDirectory throws IOException when
            // a file it would write already exists.
            DeleteTempUpdateFolder();
            // GetTempFileName creates an empty file with a unique name, which DownloadFile then
            // overwrites.
            string package = Path.GetTempFileName();
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadFile(packageUrl, package);
                }
                ZipFile.ExtractToDirectory(package, TempUpdateFolder);
                log.Info("Update " + offeredVersion + " unpacked into " + TempUpdateFolder);
            }
            finally
            {
                // Runs whether the download or unpacking succeeded or threw; an exception still
                // reaches the caller.
                File.Delete(package);
            }
        }

        public void DeleteTempUpdateFolder()
        {
            if (Directory.Exists(TempUpdateFolder))
            {
                // Deletes the folder together with all its contents.
                Directory.Delete(TempUpdateFolder, true);
            }
        }

        public void SetNecessaryRegistryValue(string installFolder)
        {
            // CreateSubKey opens the key or creates it. The values are written through
            // RegistryUtils at the same path, and the open key is flushed afterwards. Version is
            // that of the assembly running this code.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryLocation))
            {
                RegistryUtils.SetRegValue(RegistryType.LocalMachine, RegistryLocation, "InstallLocation", installFolder, RegistryValueKind.String);
                RegistryUtils.SetRegValue(RegistryType.LocalMachine, RegistryLocation, "Version", installedVersion.ToString(), RegistryValueKind.String);
                key.Flush();
            }
        }

        // Replaces the files of the install folder with the downloaded ones, the local server stopped meanwhile.
        public void DeleteAndMove(string installFolder)
        {
            // The service is stopped unless it is already stopped, and StartService at the end
            // runs in every case, so a service that was stopped beforehand is running afterwards.
            if (ServiceUtils.CheckServiceStatus(LocalServerService) != ServiceUtils.ServiceStatus.Stopped)
            {
                ServiceUtils.StopService(LocalServerService, 10000);
            }
            foreach (string file in Directory.GetFiles(TempUpdateFolder, "*", SearchOption.AllDirectories))
            {
                // Strips the temp folder and its separator to get the relative path:
                // TempUpdateFolder\bin\a.dll becomes bin\a.dll and is copied to
                // installFolder\bin\a.dll. This relies on GetFiles returning paths that begin with
                // TempUpdateFolder as passed.
                string target = Path.Combine(installFolder, file.Substring(TempUpdateFolder.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // File.Delete does nothing when the file is absent, and Copy without overwrite
                // needs the target gone. Files in the install folder that the package lacks are
                // left as they are.
                File.Delete(target);
                File.Copy(file, target);
            }
            log.Info("Installed the update into " + installFolder);
            ServiceUtils.StartService(LocalServerService, 10000);
        }
    }
}
