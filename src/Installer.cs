/*
 * Downloads the agent's files from a version folder on the update server and then registers them.
 * Each Install method that downloads fetches its group of files into their install folders. Only
 * if every one of them arrived does it hand over to Net8Installer or set the tray's startup entry.
 * StopAndDeleteService removes a service and, when asked, the file it runs.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Win32;

namespace StubInstaller
{
    /// <summary>
    /// The steps of an install through Net451Installer. Each file is downloaded from the version's
    /// folder on the update server, under the name that EvroRiaFile gives it there.
    /// </summary>
    internal class Installer
    {
        public static void InstallConfigFile(string versionUrl)
        {
            // The .config goes beside the service binary. Its result is not checked, so a failed
            // download here is only logged.
            Download(versionUrl, AppPaths.ServicePath + ".config");
        }

        public static void InstallEvroRiaDriver(string versionUrl)
        {
            if (Download(versionUrl, AppPaths.DriverAppPath, AppPaths.DriverInfPath))
            {
                Net8Installer.InstallDriver();
            }
        }

        public static void InstallEvroRiaService(string versionUrl)
        {
            if (Download(versionUrl, AppPaths.ServicePath, AppPaths.ConsentPath, AppPaths.ElevationUIPath, AppPaths.BitsDllPath))
            {
                Net8Installer.InstallService();
            }
        }

        public static void InstallEvroRiaTray(string versionUrl)
        {
            if (Download(versionUrl, AppPaths.TrayPath))
            {
                // The path is quoted, as a Run entry's command line needs for a path with spaces.
                Config.EvroRiaTrayStartup = "\"" + AppPaths.TrayPath + "\"";
            }
        }

        public static void InstallHealthService()
        {
            Net8Installer.InstallHealthService();
        }

        /// <summary>
        /// The binary is the one the service table names, read before the service is deleted;
        /// the driver's is removed by Functions.DeleteDriver.
        /// </summary>
        public static void StopAndDeleteService(string name, bool deleteFiles)
        {
            // This is read before RemoveService, which may take the service's key with it. The
            // empty default is a path that File.Exists reports as absent, so nothing is deleted
            // then.
            string binaryPath = Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\" + name, "ImagePath", string.Empty)).Trim('"');
            Functions.RemoveService(name);
            if (!deleteFiles)
            {
                return;
            }
            try
            {
                if (name.ToLower() == "evroriadriver")
                {
                    Functions.DeleteDriver();
                }
                else if (File.Exists(binaryPath))
                {
                    File.Delete(binaryPath);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Each file's remote name is EvroRiaFile.UpdateFileName, and it is saved to
        /// RunningFileFullPath. The method stops at the first failure and returns false, so later
        /// files are not fetched and earlier ones stay in place.
        /// </summary>
        private static bool Download(string versionUrl, params string[] filePaths)
        {
            foreach (string filePath in filePaths)
            {
                EvroRiaFile evroRiaFile = new EvroRiaFile(Path.GetDirectoryName(filePath), Path.GetFileName(filePath));
                try
                {
                    // WebClient.DownloadFile does not create missing folders, so the folder is
                    // made first.
                    Directory.CreateDirectory(evroRiaFile.DirectoryPath);
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(versionUrl + "/" + evroRiaFile.UpdateFileName, evroRiaFile.RunningFileFullPath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Couldn't download '" + evroRiaFile.UpdateFileName + "'. " + ex.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
