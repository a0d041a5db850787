/*
 * Looks up registry value types through native advapi32 calls and opens keys through managed
 * RegistryKey for paths in PowerShell drive form. GetType opens a key, queries one value with a
 * growing buffer, maps the numeric type to a name and closes the key. The two replace methods
 * rewrite hive names into short drive prefixes or into numbered prefixes, and OpenKey turns a
 * drive-prefixed path back into a managed key.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace StubInstaller.MSIUninstaller.System
{
    public class RegistryService
    {
        /// <summary>
        /// Access masks for RegOpenKeyEx; 131097 and 131078 equal the Win32 KEY_READ and KEY_WRITE
        /// values.
        /// </summary>
        private enum RegistryRights
        {
            ReadKey = 131097,
            WriteKey = 131078
        }
        [DllImport("advapi32.dll", EntryPoint="RegQueryValueExA")]
        public static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, out int lpType, StringBuilder lpData, ref int lpcbData);

        /// <summary>
        /// The hive enum is passed as the key handle; RegistryHive values are the predefined root
        /// handle numbers, so subKey opens directly under that hive.
        /// </summary>
        [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
        public static extern int RegOpenKeyEx(RegistryHive hKey, string subKey, int ulOptions, int samDesired, out int phkResult);

        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern int RegCloseKey(int hKey);

        /// <summary>
        /// Unknown names, null included, fall back to LocalMachine rather than failing.
        /// </summary>
        private static RegistryHive RegHive(string szRegHive)
        {
            switch (szRegHive)
            {
                case "HKLM":
                    return RegistryHive.LocalMachine;
                case "HKCR":
                    return RegistryHive.ClassesRoot;
                case "HKCU":
                    return RegistryHive.CurrentUser;
                case "HKU":
                    return RegistryHive.Users;
                default:
                    return RegistryHive.LocalMachine;
            }
        }

        /// <summary>
        /// Maps Win32 REG_* type numbers to names matching RegistryValueKind members; 4 and 5,
        /// little- and big-endian DWORD, both give DWord, and codes above 7, such as 11 for QWORD,
        /// fall to REG_NONE.
        /// </summary>
        private static string RegValueType(int iRegType)
        {
            string result = "REG_NONE";
            switch (iRegType)
            {
                case 0:
                    result = "REG_NONE";
                    break;
                case 1:
                    result = "String";
                    break;
                case 2:
                    result = "ExpandString";
                    break;
                case 3:
                    result = "Binary";
                    break;
                case 4:
                    result = "DWord";
                    break;
                case 5:
                    result = "DWord";
                    break;
                case 6:
                    result = "REG_LINK";
                    break;
                case 7:
                    result = "MultiString";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns the type name of value szRegValue under szRegRoot in hive szHive, or "NA" when
        /// the key will not open or the query fails with any code but 234. iWow is OR'd into the
        /// read mask, so extra access flags pass through unchanged.
        /// </summary>
        public static string GetType(string szHive, string szRegRoot, string szRegValue, int iWow)
        {
            int keyHandle = 0;
            int valueType = 0;
            int lpcbData = 0;
            string result = "NA";
            if (RegOpenKeyEx(RegHive(szHive), szRegRoot, 0, (int)RegistryRights.ReadKey | iWow, out keyHandle) == MSIServiceResult.NoError)
            {
                // Starts at 10 and grows by one per ERROR_MORE_DATA reply; a value needing 14
                // bytes takes five queries, at sizes 10 through 14.
                int bufferSize = 10;
                int queryResult = 0;
                bool done = false;
                while (!done)
                {
                    StringBuilder stringBuilder = new StringBuilder(bufferSize);
                    lpcbData = bufferSize;
                    // A throwing call leaves queryResult and valueType at their last values; on
                    // the first pass both are 0, read as success with type REG_NONE.
                    try
                    {
                        queryResult = RegQueryValueEx(keyHandle, szRegValue, 0, out valueType, stringBuilder, ref lpcbData);
                    }
                    catch
                    {
                    }
                    // The buffer was too small, so retry with a larger one.
                    if (queryResult == MSIServiceResult.ErrorMoreData)
                    {
                        bufferSize++;
                    }
                    else if (queryResult == MSIServiceResult.NoError)
                    {
                        done = true;
                        // Only the type is used; the data read into stringBuilder is never looked
                        // at.
                        result = RegValueType(valueType);
                    }
                    else
                    {
                        done = true;
                    }
                    stringBuilder.Remove(0, stringBuilder.Length);
                }
                // Closed only on the opened branch, since a failed open leaves no handle.
                RegCloseKey(keyHandle);
            }
            return result;
        }

        /// <summary>
        /// Uppercases the whole path, not just the hive, so lowercase hive names match too;
        /// HKEY_LOCAL_MACHINE\Software\App becomes HKLM:\SOFTWARE\APP.
        /// </summary>
        public static string RegistryHiveReplace(string RegistryKey)
        {
            RegistryKey = RegistryKey.ToUpper();
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "HKLM:");
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "HKCR:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "HKCU:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "HKU:");
            return RegistryKey;
        }

        /// <summary>
        /// Accepts long or drive-form hive names and maps both to numbered prefixes 00 to 03; HKU:
        /// is not contained in HKCU:, so the short forms cannot clash. Example: HKCU:\Software
        /// becomes 01:\SOFTWARE.
        /// </summary>
        public static string RegistryHiveReplaceShim(string RegistryKey)
        {
            RegistryKey = RegistryKey.ToUpper();
            RegistryKey = RegistryKey.Replace("HKEY_CLASSES_ROOT", "00:");
            RegistryKey = RegistryKey.Replace("HKEY_CURRENT_USER", "01:");
            RegistryKey = RegistryKey.Replace("HKEY_LOCAL_MACHINE", "02:");
            RegistryKey = RegistryKey.Replace("HKEY_USERS", "03:");
            RegistryKey = RegistryKey.Replace("HKCR:", "00:");
            RegistryKey = RegistryKey.Replace("HKCU:", "01:");
            RegistryKey = RegistryKey.Replace("HKLM:", "02:");
            RegistryKey = RegistryKey.Replace("HKU:", "03:");
            return RegistryKey;
        }

        /// <summary>
        /// Expects an uppercase drive-form path such as RegistryHiveReplace produces; the prefix
        /// must start the string and match case. Returns null for other prefixes or when OpenSubKey
        /// finds no key, and the caller owns and must dispose any key returned.
        /// </summary>
        public static RegistryKey OpenKey(string keyPath, bool write = false)
        {
            var result = keyPath.IndexOf("HKLM:");
            if (result == 0)
            {
                // Replace strips every occurrence of HKLM:\ in the path, not only the leading one.
                keyPath = keyPath.Replace("HKLM:\\", "");
                return Registry.LocalMachine.OpenSubKey(keyPath, write);
            }

            result = keyPath.IndexOf("HKCR:");
            if (result == 0)
            {
                keyPath = keyPath.Replace("HKCR:\\", "");
                return Registry.ClassesRoot.OpenSubKey(keyPath, write);
            }

            result = keyPath.IndexOf("HKCU:");
            if (result == 0)
            {
                keyPath = keyPath.Replace("HKCU:\\", "");
                return Registry.CurrentUser.OpenSubKey(keyPath, write);
            }

            result = keyPath.IndexOf("HKU:");
            if (result == 0)
            {
                keyPath = keyPath.Replace("HKU:\\", "");
                return Registry.Users.OpenSubKey(keyPath, write);
            }

            return null;
        }

    }
}
