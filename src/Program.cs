/*
 * Parses the command line and then either uninstalls the agent or installs it. For an install it
 * checks the arguments, writes them into Config and the registry, and passes the install to
 * Net8Installer or Net451Installer according to the version's major number. Errors are logged
 * rather than thrown, and Main turns Log.HasError into the exit code: 1 after any error, 0
 * otherwise. Install returns early, before either installer is called, on a missing key or
 * version, a refused key, or an unreachable API server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace StubInstaller
{
    /// <summary>
    /// Installs or uninstalls the agent. Arguments are name=value, or a bare name for a switch;
    /// names are those of ArgumentName, in any case.
    /// </summary>
    internal class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> arguments = new Dictionary<string, string>();
            List<string> customValues = new List<string>();
            foreach (string arg in args)
            {
                int index = arg.IndexOf('=');
                // Only the first "=" splits, so a value may hold more. Names are trimmed and
                // lower-cased: "Version = 8.0.0" gives the name "version" and the value "8.0.0",
                // and a bare "uninstall" gives an empty value.
                string name = (index < 0 ? arg : arg.Substring(0, index)).Trim().ToLower();
                string value = index < 0 ? string.Empty : arg.Substring(index + 1).Trim();
                // customvalue may repeat, and every occurrence is kept in order. Any other name
                // that repeats keeps only its last value.
                if (name == ArgumentName.CustomValue)
                {
                    customValues.Add(value);
                }
                else
                {
                    arguments[name] = value;
                }
            }
            // This is set first, before any step can log.
            Config.LogToFile = arguments.ContainsKey(ArgumentName.Log);
            if (arguments.ContainsKey(ArgumentName.Uninstall))
            {
                Uninstall();
            }
            else
            {
                Install(arguments, customValues);
            }
            return Log.HasError ? 1 : 0;
        }

        private static void Install(Dictionary<string, string> arguments, List<string> customValues)
        {
            // Value gives an empty string for an absent argument, so the checks below treat an
            // absent argument and an empty one alike.
            Config.InstallKey = Value(arguments, ArgumentName.InstallKey);
            Config.ApiKey = Value(arguments, ArgumentName.Key);
            Config.Version = Value(arguments, ArgumentName.Version);
            if (string.IsNullOrEmpty(Config.InstallKey) && string.IsNullOrEmpty(Config.ApiKey))
            {
                Log.Error("An " + ArgumentName.InstallKey + " or a " + ArgumentName.Key + " is required.");
                return;
            }
            if (string.IsNullOrEmpty(Config.Version))
            {
                Log.Error("A " + ArgumentName.Version + " is required.");
                return;
            }
            if (arguments.ContainsKey(ArgumentName.UpdateUrl))
            {
                Config.UpdateURL = arguments[ArgumentName.UpdateUrl];
            }
            if (arguments.ContainsKey(ArgumentName.RelayURL))
            {
                Config.RelayURL = arguments[ArgumentName.RelayURL];
                Config.SetRelayURLRegistry();
            }
            if (arguments.ContainsKey(ArgumentName.ProxySetting))
            {
                Config.ProxySetting = arguments[ArgumentName.ProxySetting];
                Functions.SetProxySetting(Config.ProxySetting);
                Config.SetProxySettingRegistry(Config.ProxySetting);
            }
            if (arguments.ContainsKey(ArgumentName.ServiceName))
            {
                Config.HealthServiceName = arguments[ArgumentName.ServiceName];
            }

            // An apiurl argument wins; otherwise ApiHelper supplies the server. Whatever
            // ValidateAPI returns then replaces it.
            Config.APIUrl = arguments.ContainsKey(ArgumentName.ApiUrl) ? arguments[ArgumentName.ApiUrl] : ApiHelper.GetAPIServer();
            Config.APIUrl = Functions.ValidateAPI(Config.APIUrl, Config.InstallKey, Config.ApiKey);
            // Any error so far ends the install, such as a key that the server refused in ValidateAPI.
            if (Log.HasError)
            {
                return;
            }
            if (!Functions.IsOnline(Config.APIUrl))
            {
                Log.Error("The API server " + Config.APIUrl + " is not online.");
                return;
            }
            Config.SetAPIServersRegistry();
            // GroupKey takes the install key only when one was given; with only a key it is left
            // as it was.
            if (!string.IsNullOrEmpty(Config.InstallKey))
            {
                Config.GroupKey = Config.InstallKey;
            }
            Config.VersionUrl = Config.UpdateURL + "/repository/" + Config.Version + "/" + SysInfo.CPU;

            bool serviceExists = Functions.DoesServiceExist("EvroRiaService");
            bool driverExists = Functions.DoesServiceExist("EvroRiaDriver");
            bool healthServiceExists = Functions.DoesServiceExist(Config.HealthServiceName);
            // Only the part before the first dot counts: "8.0.0" gives 8 and Net8Installer, and
            // "7.5.0" gives 7. A part that is not a number, such as "beta", leaves majorVersion at
            // 0, which takes the .NET Framework path.
            int.TryParse(Config.Version.Split('.')[0], out int majorVersion);
            if (majorVersion >= 8)
            {
                Net8Installer.Install(serviceExists, driverExists);
            }
            else if (Functions.IsNet451())
            {
                // Only this path receives the customvalue arguments and healthServiceExists.
                Net451Installer.Install(customValues, serviceExists, driverExists, healthServiceExists);
            }
            else
            {
                Log.Error("Version " + Config.Version + " needs .NET Framework 4.5.1 or later.");
            }
        }

        /// <summary>
        /// WebExtensionRegistryHelper reads SOFTWARE\EvroRia, so it runs before that key goes.
        /// </summary>
        private static void Uninstall()
        {
            WebExtensionRegistryHelper.RemoveWebControlExtensions();
            // Every name is tried whether or not that service exists, with deleteFiles set so its
            // binary goes too.
            foreach (string name in new[] { "EvroRiaService", "EvroRiaDriver", Config.HealthServiceName, Config.OldHealthServiceName })
            {
                Installer.StopAndDeleteService(name, true);
            }
            foreach (string folderPath in new[] { AppPaths.ServiceFolderPath, AppPaths.HealthServiceFolderPath, AppPaths.OldHealthServiceFolderPath, AppPaths.ProgramDataFolderPath, AppPaths.AppDataLocalFolderPath, AppPaths.AppDataRoamingFolderPath })
            {
                // A folder that can't be deleted is logged, and the loop goes on with the next
                // one, so one locked folder does not stop the rest of the uninstall.
                try
                {
                    if (Directory.Exists(folderPath))
                    {
                        Directory.Delete(folderPath, true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
            }
            Reg.DeleteKey(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "EvroRiaTray", true);
            Reg.DeleteKey(RegistryHive.LocalMachine, "SOFTWARE", "EvroRia");
        }

        private static string Value(Dictionary<string, string> arguments, string name)
        {
            return arguments.TryGetValue(name, out string value) ? value : string.Empty;
        }
    }
}
