/*
 * Fixes the override code file and folder under ProgramData and the permission-test file name, and
 * lazily caches the lowercased Program Files path and the evroria folder built on it.
 */
using System;

namespace OverrideTool.Common
{
    public static class Settings
    {
        public const string OVERRIDE_CODE_FILE = @"c:\programdata\evroria\override.txt";
        public const string OVERRIDE_CODE_DIR = @"c:\programdata\evroria\";
        public const string OVERRIDE_TEST_FILE = @"permCheck.txt";
        
        static string _programFilesPath;
        static string _tlPath;

        public static string ProgramFilesPath
        {
            get
            {
                // Filled on first read without a trailing backslash, so TLPath can append
                // \evroria; if the lookup throws, c:\program files is used instead.
                if(string.IsNullOrEmpty(_programFilesPath))
                {
                    try
                    {
                        _programFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\').ToLower();
                    }
                    catch { _programFilesPath = @"c:\program files"; }
                }
                return _programFilesPath;
            }
        }

        public static string TLPath
        {
            get
            {
                if(string.IsNullOrEmpty(_tlPath))
                {
                    _tlPath = ProgramFilesPath + @"\evroria";
                }
                return _tlPath;
            }
        }
    }
}
