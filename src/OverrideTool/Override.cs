/*
 * Puts the machine into override mode when given a valid code. Override.Start first calls Set,
 * which hashes the code with SHA-256 into uppercase hex and accepts it only if it equals the ORC
 * or SORC value parsed from the ComputerSettingsV6 registry JSON, then writes the raw code to the
 * override file. Only after that does IsWorking check that override took effect, and on failure it
 * removes that file again.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using OverrideTool.Common;
using StubInstaller;

namespace OverrideTool
{
    static class Crypto
    {
        /// <summary>
        /// Returns 64 lowercase hex characters, or an empty string if hashing throws; the input's
        /// UTF-8 bytes are hashed, so a stored hash is only matched when encoding and letter case
        /// agree.
        /// </summary>
        public static string GenerateSHA256(string rawData)
        {
            try
            {
                using (System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create())
                {
                    // ComputeHash - returns byte array  
                    var hash = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));

                    // Convert byte array to a string   
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();
                    foreach (var t in hash)
                    {
                        builder.Append(t.ToString("x2"));
                    }
                    return builder.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return string.Empty;

        }

    }
    static class RegistrySettings
    {
        /// <summary>
        /// Rereads the registry on every access and returns null when the key or value is missing
        /// or reading fails; Set's ?. checks turn that null into a failed match.
        /// </summary>
        public static ComputerSettings ComputerSetting
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia"))
                    {
                        if (key != null)
                        {
                            var jsonString = Convert.ToString(key.GetValue("ComputerSettingsV6", ""));
                            if (!string.IsNullOrEmpty(jsonString))
                            {
                                return ParseComputerSettings(jsonString);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Only ORC and SORC are read, through Config.GetVal; a missing field becomes an empty
        /// string.
        /// </summary>
        private static ComputerSettings ParseComputerSettings(string json)
        {
            ComputerSettings computerSetting = new ComputerSettings();
            computerSetting.ORC = Config.GetVal(json, "ORC");
            computerSetting.SORC = Config.GetVal(json, "SORC");
            return computerSetting;
        }

    }

    static class Override
    {
        public static bool Start(string overrideCode)
        {
            if (Set(overrideCode))
            {
                return IsWorking();
            }
            return false;
        }

        /// <summary>
        /// Whitespace-only codes are rejected before hashing. A matching code is written as given,
        /// overwriting any earlier file, after the ProgramData folder is created if needed.
        /// </summary>
        private static bool Set(string overrideCode)
        {
            if (string.IsNullOrWhiteSpace(overrideCode))
            {
                Log.Warning("Override code not provided.");
                return false;
            }
            try
            {
                string hashCode = Crypto.GenerateSHA256(overrideCode).ToUpper();
                if (hashCode == RegistrySettings.ComputerSetting?.ORC ||
                    hashCode == RegistrySettings.ComputerSetting?.SORC)
                {
                    if (!Directory.Exists(Common.Settings.OVERRIDE_CODE_DIR))
                    {
                        Directory.CreateDirectory(Common.Settings.OVERRIDE_CODE_DIR);
                    }
                    File.WriteAllText(Common.Settings.OVERRIDE_CODE_FILE, overrideCode);
                    return true;
                }
                Log.Warning("Invalid Override Code");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
            return false;
        }

        /// <summary>
        /// Tries up to five times: when tamper protection reports off, it proves write access by
        /// creating and deleting a test file in the service folder. Errors are swallowed and
        /// retried, and the finally sleeps five seconds even after success, so a call takes at
        /// least five and up to about 25 seconds.
        /// </summary>
        private static bool IsWorking()
        {
            bool isOverride = false;
            string testFile = Path.Combine(AppPaths.ServiceFolderPath, Common.Settings.OVERRIDE_TEST_FILE);
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    bool isTamperProtection = Functions.TamperProtectionEnabled();
                    if (!isTamperProtection)
                    {
                        File.WriteAllText(testFile, "test");
                        isOverride = true;
                        File.Delete(testFile);
                        break;
                    }
                }
                catch { }
                finally
                {
                    Thread.Sleep(TimeSpan.FromSeconds(5));
                }
            }
            if (isOverride)
            {
                Log.Info("Machine is in Override Mode.");
            }
            else
            {
                // Removing the override file on failure means a code that did not take effect is
                // not left on disk.
                if (File.Exists(Common.Settings.OVERRIDE_CODE_FILE))
                {
                    File.Delete(Common.Settings.OVERRIDE_CODE_FILE);
                }
                Log.Warning("Machine could not been placed in Override Mode. Please retry later.");
            }

            return isOverride;
        }

    }
}
