/*
 * Installs the agent through the Installer class, stopping early when the service already exists
 * or the key is unusable. Otherwise it writes custom registry values and fetches the proxy. It
 * then tries to start an existing driver and health service, removing either one if it stays
 * stopped. Last, it installs the driver, service, tray and health service from Config.VersionUrl.
 * The exists flags come from the caller and are revised here as start attempts fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace StubInstaller
{
    internal class Net451Installer
    {
        public static void Install(List<string> customValues, bool serviceExists, bool driverExists, bool healthServiceExists)
        {
            if (serviceExists)
            {
                Log.Info("Service Already Installed");
                Installer.InstallHealthService();
                return;
            }
            // Rejects the run when there is no install key and ApiKey, lowercased, equals the
            // all-x GUID pattern.
            if (string.IsNullOrEmpty(Config.InstallKey) && Config.ApiKey.ToLower() == "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx")
            {
                Log.Error("Invalid uniqueidentifier provided");
                return;
            }
            if (customValues.Any())
            {
                foreach (string customValue in customValues)
                {
                    // Entries without a colon are skipped. The name is the text before the first
                    // colon and the value is everything after it, so "Site: A:B" stores Site =
                    // "A:B".
                    if (customValue.Contains(":"))
                    {
                        string name = customValue.Split(new char[] { ':' })[0].Trim();
                        string value = customValue.Split(new char[] { ':' }, 2)[1].Trim();
                        try
                        {
                            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia\\CustomValues"))
                            {
                                key.SetValue(name, value, RegistryValueKind.String);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Unable to Save Custom Value: " + name + " " + value + " " + Environment.NewLine + " " + ex.Message);
                        }
                    }
                }
            }
            bool driverFailedToStart = false;
            Functions.GetProxySetting();
            // The service config file is written only if it is missing next to ServicePath, so an
            // existing one is kept.
            if (!File.Exists(AppPaths.ServicePath + ".config"))
            {
                Installer.InstallConfigFile(Config.VersionUrl);
            }
            if (File.Exists("C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\StartUp\\EvroRia.lnk"))
            {
                File.Delete("C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\StartUp\\EvroRia.lnk");
            }
            if (driverExists)
            {
                if (Functions.GetServiceStatus("EvroRiaDriver") == 1)
                {
                    Log.Info("EvroRiaDriver already installed");
                }
                else
                {
                    // A driver that is registered but not running gets a start attempt. If it is
                    // still not running it is stopped and deleted, and if it stays registered with
                    // its .sys file present, the install is marked failed.
                    Functions.StartService("EvroRiaDriver", 30000);
                    if (Functions.GetServiceStatus("EvroRiaDriver") != 1)
                    {
                        Installer.StopAndDeleteService("EvroRiaDriver", false);
                        driverExists = Functions.DoesServiceExist("EvroRiaDriver");
                        if (driverExists && File.Exists(AppPaths.DriverSysPath))
                        {
                            Log.Warning("EvroRiaDriver already installed but failed to start");
                            driverFailedToStart = true;
                        }
                        else
                        {
                            driverExists = false;
                        }
                    }
                    else
                    {
                        Log.Info("EvroRiaDriver already installed");
                    }
                }
            }
            if (healthServiceExists)
            {
                if (Functions.GetServiceStatus(Config.HealthServiceName) == 1)
                {
                    Log.Info(Config.HealthServiceName + " already installed");
                }
                else
                {
                    Functions.StartService(Config.HealthServiceName, 30000);
                    if (Functions.GetServiceStatus(Config.HealthServiceName) != 1)
                    {
                        // The health service gets the same recovery, except that a lingering
                        // service only logs a warning and does not abort the install.
                        Installer.StopAndDeleteService(Config.HealthServiceName, false);
                        healthServiceExists = Functions.DoesServiceExist(Config.HealthServiceName);
                        if (healthServiceExists)
                        {
                            Log.Warning(Config.HealthServiceName + " already installed but failed to start");
                        }
                    }
                    else
                    {
                        Log.Info(Config.HealthServiceName + " already installed");
                    }
                }
            }
            // A driver that could neither start nor be removed ends the install here, but the
            // health service is still installed.
            if (driverFailedToStart)
            {
                Log.Error("Install failed");
                Installer.InstallHealthService();
                return;
            }
            Functions.EnableMonitorMode();
            // Before a fresh driver install, the rule files in Program Files and drivers\etc are
            // removed, and errors there are ignored.
            if (!driverExists)
            {
                try
                {
                    if (File.Exists("C:\\Program Files\\EvroRia\\coreV5.json"))
                    {
                        File.Delete("C:\\Program Files\\EvroRia\\coreV5.json");
                    }
                    if (File.Exists(Environment.SystemDirectory + "\\drivers\\etc\\EvroRiaCoreFileRules.db"))
                    {
                        File.Delete(Environment.SystemDirectory + "\\drivers\\etc\\EvroRiaCoreFileRules.db");
                    }
                }
                catch
                {
                }
                Installer.InstallEvroRiaDriver(Config.VersionUrl);
            }
            // serviceExists is false at this point because the method returned earlier when it was
            // true.
            if (!serviceExists)
            {
                Installer.InstallEvroRiaService(Config.VersionUrl);
            }
            Installer.InstallEvroRiaTray(Config.VersionUrl);
            Installer.InstallHealthService();
        }
    }
}
