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

        internal static void InstallHealthService()
        {
            try
            {
                EvroRiaFile evroRiaFile = EvroRiaFileManager.GetMainFiles().FirstOrDefault((EvroRiaFile f) => f.IsHealthService);
                if (evroRiaFile == null)
                {
                    return;
                }
                if (!Directory.Exists(evroRiaFile.DirectoryPath))
                {
                    Directory.CreateDirectory(evroRiaFile.DirectoryPath);
                }
                Functions.RemoveService(Config.HealthServiceName);
                Log.Info("Installing Health Service");
                if (File.Exists(evroRiaFile.RunningFileFullPath))
                {
                    File.Delete(evroRiaFile.RunningFileFullPath);
                }
                string address = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/" + evroRiaFile.UpdateFileName;
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadFile(address, evroRiaFile.RunningFileFullPath);
                }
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

        private static bool InstallServiceAndDriver(bool serviceExists, bool driverExists)
        {
            if ((serviceExists == true) & (driverExists == true))
            {
                return true;
            }
            bool flag = false;
            bool flag2 = false;
            bool downloaded = true;
            foreach (EvroRiaFile evroRiaFile in EvroRiaFileManager.GetMainFiles())
            {
                try
                {
                    if (evroRiaFile.IsRemediator || evroRiaFile.IsHealthService || (evroRiaFile.IsService & serviceExists) || (evroRiaFile.IsDriver & driverExists))
                    {
                        continue;
                    }
                    if (File.Exists(evroRiaFile.RunningFileFullPath))
                    {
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
                        flag2 = true;
                    }
                    if (evroRiaFile.IsDriver)
                    {
                        flag = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Couldn't download '" + evroRiaFile.UpdateFileName + "'. " + ex.Message);
                    downloaded = false;
                }
            }
            if (flag2 && !InstallService())
            {
                return false;
            }
            if (flag && !InstallDriver())
            {
                return false;
            }
            return downloaded;
        }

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
                string text = "";
                try
                {
                    if (!File.Exists(AppPaths.DriverSysPath))
                    {
                        Log.Info("Driver file is missing, redownloading");
                        text = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU + "/EvroRiaDriver_sys.bin";
                        using (WebClient webClient = new WebClient())
                        {
                            webClient.DownloadFile(text, AppPaths.DriverSysPath);
                        }
                    }
                }
                catch (Exception ex2)
                {
                    Log.Error(string.Format("ServerUrl: {0}. {1}", text, ex2));
                }
                try
                {
                    if (serviceStatus == 2)
                    {
                        Functions.RestartService("EvroRiaDriver", 30000);
                    }
                }
                catch (Exception ex3)
                {
                    Log.Exception(ex3);
                }
            }
            catch (Exception ex4)
            {
                Log.Exception(ex4);
                return false;
            }
            return true;
        }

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

        private static bool InstallDotNetRuntime()
        {
            if (IsDotNetRuntimeExists())
            {
                Log.Info(".Net runtime has already been installed.");
                return true;
            }
            Log.Info("Downloading .Net runtime.");
            bool flag = true;
            string text = SysInfo.CPU.ToLower() + ".zip";
            string text2 = System.IO.Path.Combine(AppPaths.ServiceFolderPath, SysInfo.CPU.ToLower());
            string text3 = System.IO.Path.Combine(AppPaths.ServiceFolderPath, text);
            List<string> list = new List<string>();
            try
            {
                if (!System.IO.Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath))
                {
                    System.IO.Directory.CreateDirectory(EvroRiaFileManager.SharedCoreLibsPath);
                }
                if (!System.IO.Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath))
                {
                    System.IO.Directory.CreateDirectory(EvroRiaFileManager.SharedDesktopLibsPath);
                }
                string destinationPath = text3;
                if (DownloadRuntime(text, "8.0.8", destinationPath))
                {
                    Log.Info("Decompressing .Net runtime.");
                    if (FileService.DecompressFile(text3, text2))
                    {
                        string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(text2, SysInfo.CPU.ToLower(), "Microsoft.Netcore.App"), "*.*", SearchOption.AllDirectories);
                        string[] files2 = System.IO.Directory.GetFiles(System.IO.Path.Combine(text2, SysInfo.CPU.ToLower(), "Microsoft.WindowsDesktop.App"), "*.*", SearchOption.AllDirectories);
                        foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetRuntimeCoreFiles())
                        {
                            string text4 = ((IEnumerable<string>)files).FirstOrDefault((string f) => f.EndsWith(fileInfo.RunningFileNameOnServer + ".bin", StringComparison.OrdinalIgnoreCase));
                            if (text4 == null)
                            {
                                list.Add(fileInfo.UpdateFileName);
                                flag = false;
                            }
                            else
                            {
                                System.IO.File.Move(text4, fileInfo.RunningFileFullPath);
                            }
                        }
                        foreach (EvroRiaFile fileInfo2 in EvroRiaFileManager.GetRuntimeDesktopFiles())
                        {
                            string text5 = ((IEnumerable<string>)files2).FirstOrDefault((string f) => f.EndsWith(fileInfo2.RunningFileNameOnServer + ".bin", StringComparison.OrdinalIgnoreCase));
                            if (text5 == null)
                            {
                                list.Add(fileInfo2.UpdateFileName);
                                flag = false;
                            }
                            else
                            {
                                System.IO.File.Move(text5, fileInfo2.RunningFileFullPath);
                            }
                        }
                    }
                    else
                    {
                        flag = false;
                    }
                }
                else
                {
                    flag = false;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Couldn't download and decompress runtime files. " + ex.Message);
                flag = false;
            }
            finally
            {
                if (System.IO.File.Exists(text3))
                {
                    System.IO.File.Delete(text3);
                }
                if (System.IO.Directory.Exists(text2))
                {
                    System.IO.Directory.Delete(text2, true);
                }
            }
            if (!flag)
            {
                Log.Warning("Failed to download or fully decompress .Net runtime. Attempting to download and install each missed file individually.");
                flag = (InstallRuntimeFiles(EvroRiaFileManager.GetRuntimeCoreFiles()) && InstallRuntimeFiles(EvroRiaFileManager.GetRuntimeDesktopFiles()));
            }
            return flag;
        }

        private static bool IsDotNetRuntimeExists()
        {
            return System.IO.Directory.Exists(EvroRiaFileManager.SharedCoreLibsPath) && System.IO.Directory.Exists(EvroRiaFileManager.SharedDesktopLibsPath) && EvroRiaFileManager.GetRuntimeCoreFiles().Union(EvroRiaFileManager.GetRuntimeDesktopFiles()).All((EvroRiaFile f) => System.IO.File.Exists(f.RunningFileFullPath));
        }

        private static bool DownloadRuntime(string compressedFileName, string runtimeVersion, string destinationPath)
        {
            try
            {
                string address = Config.UpdateURL + "/repository/dotnetruntimes/" + runtimeVersion + "/" + compressedFileName;
                if (System.IO.File.Exists(destinationPath))
                {
                    System.IO.File.Delete(destinationPath);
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

        public static bool InstallSharedBinaries()
        {
            if (!System.IO.Directory.Exists(EvroRiaFileManager.SharedLibsPath))
            {
                System.IO.Directory.CreateDirectory(EvroRiaFileManager.SharedLibsPath);
            }
            Log.Info("Download Shared libraries.");
            foreach (EvroRiaFile fileInfo in EvroRiaFileManager.GetSharedFiles())
            {
                try
                {
                    if (!System.IO.File.Exists(fileInfo.RunningFileFullPath))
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

        public static bool InstallRuntimeFiles(IEnumerable<EvroRiaFile> files)
        {
            bool flag = true;
            foreach (EvroRiaFile evroRiaFile in files)
            {
                try
                {
                    if (!System.IO.File.Exists(evroRiaFile.RunningFileFullPath))
                    {
                        string text = "Microsoft." + (evroRiaFile.DirectoryPath.Contains("netcore.app") ? "NETCore" : "WindowsDesktop") + ".App/" + evroRiaFile.RunningFileNameOnServer + ".bin";
                        string address = Config.UpdateURL + "/repository/DotNetRuntimes/8.0.8/" + SysInfo.CPU + "/" + text;
                        using (WebClient webClient = new WebClient())
                        {
                            webClient.DownloadFile(address, evroRiaFile.RunningFileFullPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                    flag = false;
                }
            }
            return flag;
        }
    }
}
