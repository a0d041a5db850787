/*
 * Installs the agent on the .NET 8 path in a fixed order: runtime files, then shared libraries,
 * then service and driver, and the health service last. Service and driver are attempted only when
 * both earlier steps succeed, while the health service is attempted on every run. Each step
 * downloads .bin files from Config.UpdateURL to the paths that EvroRiaFileManager describes.
 * Services are registered through sc.exe and the driver through its INF. Download failures are
 * logged and turned into false results rather than thrown.
 */
using StubInstaller.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace StubInstaller
{
    internal class Net8Installer
    {
        /// <summary>
        /// Returns false only when service or driver installation fails; a runtime or
        /// shared-library failure is logged but still returns true.
        /// </summary>
        public static bool Install(bool serviceExists, bool driverExists)
        {
            bool result = true;
            Log.Info("Installation of EvroRia started.");
            if (InstallDotNetRuntime() && InstallSharedBinaries())
            {
                if (!InstallServiceAndDriver(serviceExists, driverExists))
                {
                    result = false;
                }
            }
            else
            {
                Log.Error("The .NET Runtime files or Shared libraries were not installed, so the service files were not installed. For more details, please refer to the log file.");
            }
            InstallHealthService();
            return result;
        }

        /// <summary>
        /// Reinstalls the health service from scratch. It removes any existing service, deletes and
        /// redownloads the binary, and registers it with delayed auto start and restart actions. It
        /// then starts the service if the file is present.
        /// </summary>
        internal static void InstallHealthService()
        {
            try
            {
                // If GetMainFiles has no health-service entry, nothing happens.
                EvroRiaFile evroRiaFile = EvroRiaFileManager.GetMainFiles().FirstOrDefault(f => f.IsHealthService);
                if (evroRiaFile == null)
                {
                    return;
                }
                if (!Directory.Exists(evroRiaFile.DirectoryPath))
                {
                    Directory.CreateDirectory(evroRiaFile.DirectoryPath);
                }
                // Removal stops and kills the running service first, so its binary can then be
                // deleted and written again.
                Functions.RemoveService(Config.HealthServiceName);
                Log.Info("Installing Health Service");
                if (File.Exists(evroRiaFile.RunningFileFullPath))
                {
                    File.Delete(evroRiaFile.RunningFileFullPath);
                }
                // URL pattern is {UpdateURL}/repository/{Version}/{CPU}/{UpdateFileName}; e.g.
                // healthservice.exe is fetched as .../{CPU}/healthservice_exe.bin.
                string address = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/" + evroRiaFile.UpdateFileName;
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(address, evroRiaFile.RunningFileFullPath);
                }
                // binPath is wrapped in escaped quotes so a path with spaces stays one argument;
                // the failure command asks for three restarts 60000 ms apart.
                string command = Environment.SystemDirectory + "\\sc.exe create " + Config.HealthServiceName + " binPath= \"\\\"" + evroRiaFile.RunningFileFullPath + "\\\"\" start= \"delayed-auto\"";
                string command2 = Environment.SystemDirectory + "\\sc.exe failure " + Config.HealthServiceName + " actions=restart/60000/restart/60000/restart/60000 reset=0";
                Functions.RunCommand(command);
                Functions.RunCommand(command2);
                if (File.Exists(evroRiaFile.RunningFileFullPath))
                {
                    Functions.StartService(Config.HealthServiceName, 30000);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        /// <summary>
        /// Downloads every main file except the remediator and health service, skipping the service
        /// or driver binary that already exists, then registers what arrived. Returns true at once
        /// if both already exist, and false if registration fails. Otherwise it returns whether
        /// every attempted download succeeded.
        /// </summary>
        private static bool InstallServiceAndDriver(bool serviceExists, bool driverExists)
        {
            if (serviceExists && driverExists)
            {
                return true;
            }
            bool driverDownloaded = false;
            bool serviceDownloaded = false;
            bool downloaded = true;
            foreach (EvroRiaFile evroRiaFile in EvroRiaFileManager.GetMainFiles())
            {
                try
                {
                    if (evroRiaFile.IsRemediator || evroRiaFile.IsHealthService || (evroRiaFile.IsService && serviceExists) || (evroRiaFile.IsDriver && driverExists))
                    {
                        continue;
                    }
                    if (File.Exists(evroRiaFile.RunningFileFullPath))
                    {
                        // An existing driver file gets Administrators ownership and full control
                        // before the delete, and errors there are ignored.
                        if (evroRiaFile.IsDriver)
                        {
                            try
                            {
                                Functions.RunCommand("takeown /f " + evroRiaFile.RunningFileFullPath + " /a");
                                Functions.RunCommand("icacls " + evroRiaFile.RunningFileFullPath + " /grant administrators:F");
                            }
                            catch
                            {
                            }
                        }
                        File.Delete(evroRiaFile.RunningFileFullPath);
                    }
                    string address = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/" + evroRiaFile.UpdateFileName;
                    using (WebClient webClient = new WebClient())
                    {
                        webClient.DownloadFile(address, evroRiaFile.RunningFileFullPath);
                    }
                    if (evroRiaFile.IsService)
                    {
                        serviceDownloaded = true;
                    }
                    if (evroRiaFile.IsDriver)
                    {
                        driverDownloaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // A failed file is logged and the loop goes on, so the downloaded flags only
                    // cover files that actually arrived.
                    Log.Error("Couldn't download '" + evroRiaFile.UpdateFileName + "'. " + ex.Message);
                    downloaded = false;
                }
            }
            // Service registration runs before the driver's, and a failure of either returns false
            // at once.
            if (serviceDownloaded && !InstallService())
            {
                return false;
            }
            if (driverDownloaded && !InstallDriver())
            {
                return false;
            }
            return downloaded;
        }

        /// <summary>
        /// Registers the driver from its INF only when it is absent (status -1), copying the app's
        /// .sys into place if the INF did not. It then starts the driver, redownloads the .sys if
        /// it is still missing, and restarts the driver if it was stopped (status 2) on entry.
        /// Inner steps log and continue, so false comes only from an outer failure.
        /// </summary>
        internal static bool InstallDriver()
        {
            try
            {
                int serviceStatus = Functions.GetServiceStatus("EvroRiaDriver");
                try
                {
                    if (serviceStatus == -1)
                    {
                        Log.Info("Installing Driver");
                        // The INF's DefaultInstall section is run through SETUPAPI via RUNDLL32.
                        Functions.RunCommand(Environment.SystemDirectory + "\\RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection DefaultInstall 128 " + AppPaths.DriverInfPath);
                        if (!File.Exists(AppPaths.DriverSysPath))
                        {
                            File.Copy(AppPaths.DriverAppPath, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                try
                {
                    Functions.StartService("EvroRiaDriver", 5000);
                }
                catch
                {
                }
                string driverUrl = "";
                try
                {
                    // The .sys is checked again after the start attempt; this redownload uses the
                    // fixed name EvroRiaDriver_sys.bin rather than an entry's UpdateFileName.
                    if (!File.Exists(AppPaths.DriverSysPath))
                    {
                        Log.Info("Driver file is missing, redownloading");
                        driverUrl = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/EvroRiaDriver_sys.bin";
                        using (WebClient webClient = new WebClient())
                        {
                            webClient.DownloadFile(driverUrl, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(string.Format("ServerUrl: {0}. {1}", driverUrl, ex));
                }
                try
                {
                    // serviceStatus was read before the install attempt, so a driver that was
                    // stopped on entry is restarted even after StartService has run.
                    if (serviceStatus == 2)
                    {
                        Functions.RestartService("EvroRiaDriver", 30000);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the service only when GetServiceStatus reports -1, with auto start, a quoted
        /// binPath and restart with no delay on failure, then tries to start it. An existing
        /// service in any state is left untouched and true is returned.
        /// </summary>
        internal static bool InstallService()
        {
            try
            {
                if (Functions.GetServiceStatus("EvroRiaService") == -1)
                {
                    Log.Info("Installing Service");
                    string command = Environment.SystemDirectory + "\\sc.exe create EvroRiaService binPath= \"\\\"" + AppPaths.ServicePath + "\\\"\" start= \"auto\"";
                    string command2 = Environment.SystemDirectory + "\\sc.exe failure \"EvroRiaService\" reset= 0 actions= restart/0";
                    Functions.RunCommand(command);
                    Functions.RunCommand(command2);
                    Functions.StartService("EvroRiaService", 30000);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't install EvroRiaService. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when all runtime files are present. Otherwise it fetches one zip of the
        /// 8.0.8 runtime for this CPU, extracts it under ServiceFolderPath and moves each expected
        /// file into place. The zip and extract folder are deleted on every run. If anything was
        /// missing or failed, each absent runtime file is downloaded on its own, and that fallback
        /// decides the result.
        /// </summary>
        private static bool InstallDotNetRuntime()
        {
            if (IsDotNetRuntimeExists())
            {
                Log.Info(".Net runtime has already been installed.");
                return true;
            }
            Log.Info("Downloading .Net runtime.");
            bool installed = true;
            string compressedFileName = SysInfo.CPU.ToLower() + ".zip";
            string extractFolderPath = Path.Combine(AppPaths.ServiceFolderPath, SysInfo.CPU.ToLower());
            string compressedFilePath = Path.Combine(AppPaths.ServiceFolderPath, compressedFileName);
            List<string> missedFiles = new List<string>();
            try
            {
                if (!Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath))
                {
                    Directory.CreateDirectory(EvroRiaFileManager.SharedCoreLibsPath);
                }
                if (!Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath))
                {
                    Directory.CreateDirectory(EvroRiaFileManager.SharedDesktopLibsPath);
                }
                if (DownloadRuntime(compressedFileName, "8.0.8", compressedFilePath))
                {
                    Log.Info("Decompressing .Net runtime.");
                    if (FileService.DecompressFile(compressedFilePath, extractFolderPath))
                    {
                        // Extracted files sit under {extract}/{cpu}/Microsoft.Netcore.App and
                        // .../Microsoft.WindowsDesktop.App; a missing folder throws and sends the
                        // run to the fallback.
                        string[] coreFiles = Directory.GetFiles(Path.Combine(extractFolderPath, SysInfo.CPU.ToLower(), "Microsoft.Netcore.App"), "*.*", SearchOption.AllDirectories);
                        string[] desktopFiles = Directory.GetFiles(Path.Combine(extractFolderPath, SysInfo.CPU.ToLower(), "Microsoft.WindowsDesktop.App"), "*.*", SearchOption.AllDirectories);
                        foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetRuntimeCoreFiles())
                        {
                            // Files are matched by suffix, e.g. an entry for coreclr.dll matches a
                            // path ending in "coreclr_dll.bin", and the first match is moved and
                            // renamed to the running name.
                            string extractedFilePath = coreFiles.FirstOrDefault(f => f.EndsWith(fileInfo.RunningFileNameOnServer + ".bin", StringComparison.OrdinalIgnoreCase));
                            if (extractedFilePath == null)
                            {
                                missedFiles.Add(fileInfo.UpdateFileName);
                                installed = false;
                            }
                            else
                            {
                                File.Move(extractedFilePath, fileInfo.RunningFileFullPath);
                            }
                        }
                        foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetRuntimeDesktopFiles())
                        {
                            string extractedFilePath = desktopFiles.FirstOrDefault(f => f.EndsWith(fileInfo.RunningFileNameOnServer + ".bin", StringComparison.OrdinalIgnoreCase));
                            if (extractedFilePath == null)
                            {
                                missedFiles.Add(fileInfo.UpdateFileName);
                                installed = false;
                            }
                            else
                            {
                                File.Move(extractedFilePath, fileInfo.RunningFileFullPath);
                            }
                        }
                    }
                    else
                    {
                        installed = false;
                    }
                }
                else
                {
                    installed = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't download and decompress runtime files. " + ex.Message);
                installed = false;
            }
            finally
            {
                if (File.Exists(compressedFilePath))
                {
                    File.Delete(compressedFilePath);
                }
                if (Directory.Exists(extractFolderPath))
                {
                    Directory.Delete(extractFolderPath, true);
                }
            }
            // The fallback only fetches files still absent, so files already moved from the zip
            // are kept.
            if (!installed)
            {
                Log.Warning("Failed to download or fully decompress .Net runtime. Attempting to download and install each missed file individually.");
                // && short-circuits: if any core file fails, the desktop files are not attempted.
                installed = InstallRuntimeFiles(EvroRiaFileManager.GetRuntimeCoreFiles()) && InstallRuntimeFiles(EvroRiaFileManager.GetRuntimeDesktopFiles());
            }
            return installed;
        }

        /// <summary>
        /// True only when both shared runtime folders exist and every core and desktop runtime file
        /// is on disk.
        /// </summary>
        private static bool IsDotNetRuntimeExists()
        {
            return Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath) && Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath) && EvroRiaFileManager.GetRuntimeCoreFiles().Union(EvroRiaFileManager.GetRuntimeDesktopFiles()).All(f => File.Exists(f.RunningFileFullPath));
        }

        /// <summary>
        /// Downloads {UpdateURL}/repository/dotnetruntimes/{version}/{file}, replacing any file
        /// already at the destination, and returns false after logging on any error.
        /// </summary>
        private static bool DownloadRuntime(string compressedFileName, string runtimeVersion, string destinationPath)
        {
            try
            {
                string address = Config.UpdateURL + "/repository/dotnetruntimes/" + runtimeVersion + "/" + compressedFileName;
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
                Log.Info("Downloading .Net Runtime package: '" + compressedFileName + "'.");
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(address, destinationPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("File: '" + compressedFileName + "' couldn't be downloaded. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Downloads only shared files that are not already present; the first failure is logged
        /// and returns false, so later files are not fetched.
        /// </summary>
        public static bool InstallSharedBinaries()
        {
            if (!Directory.Exists(EvroRiaFileManager.SharedLibsPath))
            {
                Directory.CreateDirectory(EvroRiaFileManager.SharedLibsPath);
            }
            Log.Info("Download Shared libraries.");
            foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetSharedFiles())
            {
                try
                {
                    if (!File.Exists(fileInfo.RunningFileFullPath))
                    {
                        string address = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/" + fileInfo.UpdateFileName;
                        using (WebClient webClient = new WebClient())
                        {
                            webClient.DownloadFile(address, fileInfo.RunningFileFullPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("File: '" + fileInfo.UpdateFileName + "' couldn't be downloaded. " + ex.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches each absent file from .../repository/DotNetRuntimes/8.0.8/{CPU}/ plus
        /// Microsoft.NETCore.App/ or Microsoft.WindowsDesktop.App/, chosen by whether the folder
        /// path contains "netcore.app", plus {RunningFileNameOnServer}.bin. Failures are logged,
        /// the loop continues and the result becomes false.
        /// </summary>
        public static bool InstallRuntimeFiles(IEnumerable<EvroRiaFile> files)
        {
            bool installed = true;
            foreach (EvroRiaFile evroRiaFile in files)
            {
                try
                {
                    if (!File.Exists(evroRiaFile.RunningFileFullPath))
                    {
                        string serverFilePath = "Microsoft." + (evroRiaFile.DirectoryPath.Contains("netcore.app") ? "NETCore" : "WindowsDesktop") + ".App/" + evroRiaFile.RunningFileNameOnServer + ".bin";
                        string address = Config.UpdateURL + "/repository/DotNetRuntimes/8.0.8/" + SysInfo.CPU + "/" + serverFilePath;
                        using (WebClient webClient = new WebClient())
                        {
                            webClient.DownloadFile(address, evroRiaFile.RunningFileFullPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    installed = false;
                }
            }
            return installed;
        }
    }
}
