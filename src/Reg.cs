/*
 * Wraps registry access so reads, writes and deletes all go through the native view: the 64-bit
 * view on a 64-bit OS, otherwise the 32-bit one. DeleteKey, GetValue and SetKey catch their
 * exceptions and log them with Log.Error instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace StubInstaller
{
    public class Reg
    {
        private static bool? _is64BitOperatingSystem;
        /// <summary>
        /// Computed on first access and cached afterwards.
        /// </summary>
        public static bool Is64BitOperatingSystem
        {
            get
            {
                if (_is64BitOperatingSystem.HasValue == false)
                {
                    _is64BitOperatingSystem = Environment.Is64BitOperatingSystem;
                }

                return _is64BitOperatingSystem.Value;
            }
        }

        /// <summary>
        /// Opens the key for writing through GetKey, then deletes either one named value or a whole
        /// subkey tree. A missing key is skipped by the null check, and missing values or subkeys
        /// are ignored because both deletes pass false. Security exceptions are dropped silently,
        /// and other failures are logged.
        /// </summary>
        public static void DeleteKey(RegistryHive registryHive, string key, string subKeyOrValue, bool isValue = false)
        {
            try
            {
                using (RegistryKey regKey = GetKey(registryHive, key))
                {
                    if (regKey != null)
                    {
                        if (isValue)
                        {
                            regKey.DeleteValue(subKeyOrValue, false);
                        }
                        else
                        {
                            regKey.DeleteSubKeyTree(subKeyOrValue, false);
                        }
                    }
                }
            }
            catch (System.Security.SecurityException)
            {
                // Ignore errors
            }
            catch (Exception ex)
            {
                Log.Error("DeleteKey: Registry key " + key + " cannot be accessed. " + ex.Message);
            }
        }

        public static RegistryKey GetKey(RegistryHive registryHive, string key)
        {
            // Opens the key with write access and returns null if it does not exist. The caller
            // owns the returned key and disposes it.
            return RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).OpenSubKey(key, true);
        }

        public static object GetValue(RegistryHive registryHive, string key, string subKey, string defaultValue)
        {
            try
            {
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).OpenSubKey(key, false))
                {
                    // A missing value gives string.Empty, not defaultValue. defaultValue is
                    // returned only when the key itself is absent or reading fails.
                    return (registryKey?.GetValue(subKey, string.Empty)) ?? defaultValue;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Registry value for " + key + "->" + subKey + " cannot be read. " + ex.Message);
                return defaultValue;
            }
        }

        public static void SetKey(RegistryHive registryHive, string key, string subKey, object value, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            try
            {
                // CreateSubKey creates any missing keys along the path, or opens the key for
                // writing if it already exists.
                using (RegistryKey registryKey = RegistryKey.OpenBaseKey(registryHive, GetRegistryView()).CreateSubKey(key))
                {
                    registryKey?.SetValue(subKey, value, valueKind);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Key " + key + " cannot be set. " + ex.Message);
            }
        }

        private static RegistryView GetRegistryView()
        {
            // On a 64-bit OS this selects the 64-bit view even from a 32-bit process, which avoids
            // WOW64 redirection to the WOW6432Node branch.
            return Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
        }
    }
}
