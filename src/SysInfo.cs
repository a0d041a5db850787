/*
 * Supplies cached system facts: the processor architecture and the system, Windows and Program
 * Files folders. Each property fills its backing field on first use. An empty string means not yet
 * found, so a lookup that returns empty is tried again on the next call. Folder paths are
 * lowercased, and if a lookup throws a fixed default is used, with SystemPath built from
 * WindowsPath.
 */
using System;

namespace StubInstaller
{
    class SysInfo
    {
        public static string CPU
        {
            get
            {
                if (string.IsNullOrEmpty(_cpu))
                {
                    // This reads the machine-level variable, so a process-level override set for a
                    // 32-bit process does not affect the result. Where the machine level has none, as
                    // under Mono, the process's own variable is taken.
                    _cpu = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
                    if (string.IsNullOrEmpty(_cpu))
                    {
                        _cpu = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                    }
                }

                return _cpu;
            }
        }

        public static string SystemPath
        {
            get
            {
                if (string.IsNullOrEmpty(_systemPath))
                {
                    try
                    {
                        // Lowercased to match the other folder properties.
                        _systemPath = Environment.SystemDirectory.ToLower();
                    }
                    catch
                    {
                        // Builds on WindowsPath, so c:\windows becomes c:\windows\system32.
                        _systemPath = WindowsPath + "\\system32";
                    }
                }
                return _systemPath;
            }
        }

        public static string ProgramFilesPath
        {
            get
            {
                if (string.IsNullOrEmpty(_programFilesPath))
                {
                    try
                    {
                        // Trailing backslashes are trimmed, the same as for WindowsPath.
                        _programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd(new char[] { '\\' }).ToLower();
                    }
                    catch
                    {
                        _programFilesPath = "c:\\program files";
                    }
                }
                return _programFilesPath;
            }
        }

        public static string WindowsPath
        {
            get
            {
                if (string.IsNullOrEmpty(_windowsPath))
                {
                    try
                    {
                        // Trimming the trailing backslash makes appending a segment that starts
                        // with a backslash, as the SystemPath fallback does, give exactly one
                        // separator.
                        _windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(new char[] { '\\' }).ToLower();
                    }
                    catch
                    {
                        _windowsPath = "c:\\windows";
                    }
                }
                return _windowsPath;
            }
        }

        /// <summary>
        /// For all four fields, an empty string means the value has not been resolved yet.
        /// </summary>
        private static string _cpu = string.Empty;
        private static string _systemPath = string.Empty;
        private static string _windowsPath = string.Empty;
        private static string _programFilesPath = string.Empty;
    }
}
