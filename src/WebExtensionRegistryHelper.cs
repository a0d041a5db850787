/*
 * Removes Chrome and Edge extension force-install policy values that are listed in the registry.
 * RemoveWebControlExtensions reads a JSON array from the WebControlBrowserPolicyKeyNames value
 * under HKLM\SOFTWARE\EvroRia and parses it with ParseJsonManually into BrowserPolicy items. For
 * each item it calls DeleteBrowserPolicyIfExists on that browser's ExtensionInstallForcelist key.
 * That method deletes the whole key when the target is its last meaningful value, and otherwise
 * deletes only the value. Each method logs and swallows its own exceptions.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace StubInstaller
{
    public static class WebExtensionRegistryHelper
    {
        const string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        const string EdgePolicyPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";

        public static void RemoveWebControlExtensions()
        {
            string registryPath = @"SOFTWARE\EvroRia";
            string webControlBrowserPolicyKeyNames = "WebControlBrowserPolicyKeyNames";
            var policyList = new List<BrowserPolicy> { };
            Log.Info("RemoveWebControlExtensions()");
            try
            {
                // Picks the native view the same way Reg.GetRegistryView does, and passes it down
                // so the deletes act on the same branch as the read.
                RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                // Read the registry value
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (var appKey = baseKey.OpenSubKey(registryPath))
                {
                    if (appKey == null)
                    {
                        Log.Warning("Registry key not found.");
                        // This return and the later early returns still run the finally block, so
                        // the end message is logged in every case.
                        return;
                    }

                    object policyListObj = appKey.GetValue(webControlBrowserPolicyKeyNames);
                    if (policyListObj == null)
                    {
                        Log.Info("Registry value not found. WebControlExtensions not installed.");
                        return;
                    }

                    try
                    {
                        policyList = ParseJsonManually(policyListObj.ToString());
                    }
                    catch (Exception jsonEx)
                    {
                        Log.Error("JSON Parse Error: " + jsonEx.Message);
                        return;
                    }
                }

                // Modify registry if valid JSON was parsed
                if (policyList != null)
                {
                    // Declared outside the loop, so a BrowserType that matches neither browser
                    // keeps the previous entry's path, or the empty string if no entry has matched
                    // yet.
                    var policyPath = "";
                    foreach (var policy in policyList)
                    {
                        // Format "d" renders the enum as its integer value, which matches the
                        // decimal string ParseJsonManually stores.
                        if (policy.BrowserType == WebBrowserType.Chrome.ToString("d"))
                        {
                            policyPath = ChromePolicyPath;
                        }
                        else if (policy.BrowserType == WebBrowserType.Edge.ToString("d"))
                        {
                            policyPath = EdgePolicyPath;
                        }

                        DeleteBrowserPolicyIfExists(policy.EnforceListKeyName, policyPath, registryView);

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            finally
            {
                Log.Info("RemoveWebControlExtensions() ended.");
            }
        }

        /// <summary>
        /// Splits entries only on the exact text "},{" with no whitespace. A parse failure is
        /// logged and returns the entries parsed before it. Null input makes Trim throw, which is
        /// caught and gives an empty list.
        /// </summary>
        public static List<BrowserPolicy> ParseJsonManually(string input)
        {
            List<BrowserPolicy> policyList = new List<BrowserPolicy>();

            try
            {
                // Only bracket characters are trimmed, so braces remain on the first and last
                // entries but do not affect the field searches.
                input = input.Trim('[', ']'); // Remove array brackets

                // Split entries
                string[] entries = input.Split(new[] { "},{" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string entry in entries)
                {
                    // Extract values using simple string operations
                    int browserTypeIndex = entry.IndexOf("\"BrowserType\":") + 14;
                    int commaIndex = entry.IndexOf(',', browserTypeIndex);
                    int browserType = int.Parse(entry.Substring(browserTypeIndex, commaIndex - browserTypeIndex).Trim());

                    // 22 is the quoted label and colon (21 characters) plus one, which skips the
                    // value's opening quote. For "EnforceListKeyName":"abc", the closing-quote
                    // search starts after the a, and the substring is abc.
                    int keyNameIndex = entry.IndexOf("\"EnforceListKeyName\":") + 22;
                    int endQuoteIndex = entry.IndexOf('"', keyNameIndex + 1);
                    string enforceListKeyName = entry.Substring(keyNameIndex, endQuoteIndex - keyNameIndex).Trim();

                    policyList.Add(new BrowserPolicy { BrowserType = browserType.ToString(), EnforceListKeyName = enforceListKeyName });
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return policyList;
        }

        /// <summary>
        /// Removes valueToDelete from the force-install key at policyPath, or deletes the whole key
        /// when nothing else would remain in it.
        /// </summary>
        private static void DeleteBrowserPolicyIfExists(string valueToDelete, string policyPath, RegistryView registryView)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
                using (RegistryKey key = baseKey.OpenSubKey(policyPath, true))
                {
                    if (key == null)
                        return;

                    string[] valueNames = key.GetValueNames();

                    // The key is deleted when it has no values, holds only the default value or
                    // only the target, or holds exactly two values with the default name at index
                    // 0 and the target at index 1.
                    if (valueNames.Length == 0 || (valueNames.Length == 1 && (string.IsNullOrEmpty(valueNames[0]) || valueNames[0] == valueToDelete) || valueNames.Length == 2 && string.IsNullOrEmpty(valueNames[0]) && valueNames[1] == valueToDelete))
                    {
                        // DeleteSubKey throws if the key has subkeys; the catch below logs that.
                        baseKey.DeleteSubKey(policyPath);
                    }
                    else
                    {
                        // Deletes the value only if it is present; DeleteValue is also told not to
                        // throw if it is missing.
                        if (key.GetValue(valueToDelete) != null)
                            key.DeleteValue(valueToDelete, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }

    /// <summary>
    /// One parsed entry: BrowserType holds the browser enum's integer as a string, and
    /// EnforceListKeyName holds the registry value name to delete.
    /// </summary>
    public class BrowserPolicy
    {
        public string BrowserType { get; set; }
        public string EnforceListKeyName { get; set; }
    }
}
