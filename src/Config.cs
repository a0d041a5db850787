/*
 * Keeps installer settings in static members and mirrors several of them to HKLM SOFTWARE\EvroRia:
 * the health service name, group key, relay and proxy values, the tray autostart entry and an API
 * server list. SetAPIServersRegistry stores the server list as a small JSON string built from
 * APIUrl. APIServers reads it back through a split-and-regex reader whose value extractor, GetVal,
 * is also called from the override tool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using StubInstaller.Models;

namespace StubInstaller
{
    public class Config
    {
        public static string OldHealthServiceName = "HealthTService";
        /// <summary>
        /// Every read reopens the key, so a value the setter writes is seen at once. A missing key,
        /// a missing or empty value, or any error (including a non-string value failing the cast)
        /// yields HealthTLService.
        /// </summary>
        public static string HealthServiceName
        {
            get
            {
                var serviceName = "";
                try
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia");
                    if (key != null)
                    {
                        serviceName = (String)key.GetValue("HealthServiceName", "");

                        key.Close();
                    }

                }
                catch (Exception e)
                {
                    Log.Error("HealthServiceNameNotreadegistry" + e.Message);
                }
                return string.IsNullOrEmpty(serviceName) ? "HealthTLService" : serviceName;


            }
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                    {
                        key.SetValue("HealthServiceName", value, RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("HealthServiceNameNotWriteRegistry" + e.Message);
                }
            }
        }
        public static string APIUrl { get; set; } = "https://api.vendor.example/";
        public static string UpdateURL { get; set; } = "https://updates.vendor.example/";
        public static string CoreUrl { get; set; } = "https://core.vendor.example/";
        public static string ApiKey { get; set; }
        public static string GroupKey {
            // Nothing is cached: each get and set goes through Reg to the GroupKey value, and
            // Convert.ToString turns a null result into an empty string.
            get => Convert.ToString(Reg.GetValue(RegistryHive.LocalMachine, "SOFTWARE\\EvroRia", "GroupKey", string.Empty));
            set => Reg.SetKey(RegistryHive.LocalMachine, "SOFTWARE\\EvroRia", "GroupKey", value, RegistryValueKind.String);
        }
        public static string InstallKey { get; set; } = string.Empty;
        public static string Version { get; set; } = string.Empty;
        public static string VersionUrl { get; set; } = string.Empty;
        public static string EvroRiaTrayStartup
        {
            set
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    {
                        key.SetValue("EvroRiaTray", value, RegistryValueKind.String);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("EvroRiaTray" + e.Message);
                }
            }
        }
        public static string RelayURL = string.Empty;
        public static string ProxySetting = string.Empty;

        /// <summary>
        /// Copies the RelayURL field into both the RelayURL and ProxyURL values, so set the field
        /// first. Returns true only when both writes finished without an exception.
        /// </summary>
        public static bool SetRelayURLRegistry()
        {
            var result = false;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                {
                    key.SetValue("RelayURL", RelayURL, RegistryValueKind.String);
                    key.SetValue("ProxyURL", RelayURL, RegistryValueKind.String);
                }
                result = true;
            }
            catch (Exception e)
            {
                Log.Error("RelayURLNotWriteRegistry" + e.Message);
            }
            return result;
        }
        public static void SetAPIServersRegistry()
        {
            try
            {
                // Written to the 64-bit view, which the APIServers getter reads.
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = localKey.CreateSubKey("SOFTWARE\\EvroRia"))
                {
                    // APIUrl is inserted unescaped, so it must hold no double quote, comma or
                    // closing brace, or GetVal will cut it short on read; for example, APIUrl X
                    // gives [{"name":"X","cost":100}].
                    var setting = @"[{""name"":""" + APIUrl + @""",""cost"":100}]";
                    key.SetValue("APIServers", setting, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                Log.Error("APIServersNotWriteRegistry" + e.Message);
            }
        }
        public static void SetProxySettingRegistry(string proxySettings)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
                {
                    key.SetValue("ProxySetting", proxySettings, RegistryValueKind.String);
                }
            }
            catch (Exception e)
            {
                Log.Error("ProxySetting Failed to Write to Registry: " + e.Message);
            }
        }


        /// <summary>
        /// Never returns an empty list: when the value is missing or unparsable, or reading throws,
        /// the list holds one entry for the default API with cost 10.
        /// </summary>
        public static List<APIServer> APIServers
        {
            get
            {
                var listServer = new List<APIServer>();
                try
                {
                    // CreateSubKey rather than OpenSubKey means a missing key is created here,
                    // which needs write access; a failure lands in the catch and the fallback
                    // entry is used.
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey key = localKey.CreateSubKey("SOFTWARE\\EvroRia"))
                        {
                            if (key != null)
                            {
                                var jsonString = Convert.ToString(key.GetValue("APIServers", ""));
                                if (!string.IsNullOrEmpty(jsonString))
                                {
                                    listServer = ParseAPIServerList(jsonString);
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                if (listServer.Count == 0)
                {
                    var apiServer = new APIServer();
                    apiServer.cost = 10;
                    apiServer.name = "https://api.vendor.example/";
                    listServer.Add(apiServer);
                }
                return listServer;
            }
        }
        public static bool LogToFile { get; internal set; }
        /// <summary>
        /// Computed once during Config's static initialization, so every read in one run gives the
        /// same log_ file, named by a 14-digit local timestamp, inside StubLogs in the application
        /// base directory.
        /// </summary>
        public static string LogFilePath { get; internal set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StubLogs", string.Format("log_{0:yyyyMMddHHmmss}.txt", DateTime.Now));

        /// <summary>
        /// This is not a JSON parser: it splits on closing braces and turns every piece mentioning
        /// name, in any case, into a server. For [{"name":"A","cost":5},{"name":"B"}] the pieces
        /// are the two objects and a trailing ], which is skipped; B gets cost 0.
        /// </summary>
        private static List<APIServer> ParseAPIServerList(string json)
        {
            var listApiServer = new List<APIServer>();
            var jsonArray = json.Split('}');
            foreach (var str in jsonArray)
            {
                if (!string.IsNullOrEmpty(str))
                {
                    if(str.ToLower().Contains("name"))
                    {
                        APIServer apiServer = new APIServer();
                        apiServer.cost = GetCost(str);
                        apiServer.name = GetVal(str, "name");
                        listApiServer.Add(apiServer);
                    }
                }
            }
            return listApiServer;
        }
        /// <summary>
        /// A missing cost becomes 0, but a non-numeric one makes int.Parse throw, which APIServers
        /// catches, discarding the whole list in favour of its default entry.
        /// </summary>
        private static int GetCost(string stringObj)
        {
            var costString = GetVal(stringObj, "cost");
            return int.Parse(costString.Length > 0 ? costString : "0");
        }
        /// <summary>
        /// Returns the first value after the quoted key, skipping whitespace, colons and quotes and
        /// stopping at a quote, brace, comma, tab or line break; no match gives an empty string.
        /// The leading quote in the pattern stops ORC from matching inside "SORC", and "cost":100
        /// yields 100.
        /// </summary>
        public static string GetVal(string stringObj, string key)
        {
            var rex = new Regex(@"""" + key + @"""[\s:""]*([^""},\n\r\t]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            var match = rex.Match(stringObj);
            string val = match.Value != null && match.Groups.Count > 1 ? match.Groups[1].Value : "";
            if (val == null)
            {
                val = "";
            }
            return val;
        }
    }
}
