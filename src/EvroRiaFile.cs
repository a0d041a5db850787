/*
 * Describes one installable binary by its folder and file name, and works out from them at
 * construction the paths, server file name and role flags that the installers read. After
 * construction only the four SHA-256 strings and IsDriver can change.
 */
using System.IO;

namespace StubInstaller
{
    public class EvroRiaFile
    {
        /// <summary>
        /// The hash strings start empty rather than null, so callers can compare or concatenate
        /// them before any hash is set.
        /// </summary>
        private string tmpNewFileSha256 = string.Empty;
        private string tmpNewFileFullPath = string.Empty;
        private string runningFileSHA256 = string.Empty;
        private string serverFileSha256 = string.Empty;

        public string TmpNewFileSha256
        {
            get => tmpNewFileSha256;
            set => tmpNewFileSha256 = value;
        }

        public string TmpNewFileFullPath
        {
            get => tmpNewFileFullPath;
            set => tmpNewFileFullPath = value;
        }

        public string RunningFileSha256
        {
            get => runningFileSHA256;
            set => runningFileSHA256 = value;
        }

        public string ServerFileSha256
        {
            get => serverFileSha256;
            set => serverFileSha256 = value;
        }

        public EvroRiaFile(string folderPath, string fileName)
        {
            FileName = fileName;
            DirectoryPath = folderPath;
            // Dots become underscores to form the server-side name, e.g. "evroriaservice.exe"
            // gives "evroriaservice_exe".
            RunningFileNameOnServer = fileName.Replace(".", "_");
            RunningFileFullPath = Path.Combine(folderPath, fileName);
            // Runtime detection is a case-sensitive substring test for "shared\microsoft." on a
            // backslash-separated folder path.
            IsRuntimeBinary = folderPath.Contains("shared\\microsoft.");
            IsService = fileName.Equals("evroriaservice.exe", System.StringComparison.OrdinalIgnoreCase) || fileName.Equals("evroriaservice.dll", System.StringComparison.OrdinalIgnoreCase);
            IsDriver = fileName.Equals("evroriadriver.sys", System.StringComparison.OrdinalIgnoreCase);
            IsRemediator = fileName.Equals("evroriaremediator.exe", System.StringComparison.OrdinalIgnoreCase);
            IsHealthService = fileName.Equals("healthservice.exe", System.StringComparison.OrdinalIgnoreCase);
            UpdateFileName = RunningFileNameOnServer + ".bin";
            // Runtime binaries get a prefix by framework: a folder containing
            // shared\microsoft.netcore.app yields e.g. "netcore-coreclr_dll.bin", and any other
            // runtime folder yields "windowsdesktop-..."; other files keep only the server name
            // plus ".bin".
            UpdateFileName = IsRuntimeBinary ? (folderPath.Contains("shared\\microsoft.netcore.app") ? "netcore-" + UpdateFileName : "windowsdesktop-" + UpdateFileName) : UpdateFileName;
        }

        public string RunningFileFullPath { get; }
        public bool RunningFileExist => File.Exists(RunningFileFullPath);

        public string RunningFileNameOnServer { get; }

        public string FileName { get; }

        public string DirectoryPath { get; }

        public string UpdateFileName { get; }

        public bool IsRuntimeBinary { get; }

        public bool IsService { get; }

        public bool IsRemediator { get; }

        public bool IsHealthService { get; }

        public bool IsDriver { get; set; }
    }
}
