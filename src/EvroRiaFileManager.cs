using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StubInstaller
{
    /// <summary>
    /// The files that make up the agent, each with the place it is installed to.
    /// </summary>
    internal class EvroRiaFileManager
    {
        public static string SharedLibsPath { get; } = Path.Combine(AppPaths.ServiceFolderPath, "SharedLibs");

        /// <summary>
        /// The folders of the .NET 8.0.8 runtime. EvroRiaFile recognises a runtime file by the
        /// lower-case "shared\microsoft." in its folder, so these are joined with backslashes.
        /// </summary>
        public static string SharedCoreLibsPath { get; } = Path.Combine(AppPaths.ServiceFolderPath, "shared\\microsoft.netcore.app\\8.0.8");
        public static string SharedDesktopLibsPath { get; } = Path.Combine(AppPaths.ServiceFolderPath, "shared\\microsoft.windowsdesktop.app\\8.0.8");

        /// <summary>
        /// The agent's own files; Net8Installer.InstallDriver installs the driver from the .inf
        /// in the install folder.
        /// </summary>
        public static List<EvroRiaFile> GetMainFiles()
        {
            return new[] { AppPaths.ServicePath, AppPaths.DriverAppPath, AppPaths.DriverInfPath, AppPaths.ConsentPath, AppPaths.ElevationUIPath, AppPaths.BitsDllPath, AppPaths.TrayPath, AppPaths.HealthServicePath }
                .Select(path => new EvroRiaFile(Path.GetDirectoryName(path), Path.GetFileName(path))).ToList();
        }

        public static List<EvroRiaFile> GetRuntimeCoreFiles()
        {
            return Files(SharedCoreLibsPath, "coreclr.dll", "hostpolicy.dll", "System.Private.CoreLib.dll", "System.Runtime.dll");
        }

        public static List<EvroRiaFile> GetRuntimeDesktopFiles()
        {
            return Files(SharedDesktopLibsPath, "PresentationFramework.dll", "System.Windows.Forms.dll", "WindowsBase.dll");
        }

        public static List<EvroRiaFile> GetSharedFiles()
        {
            return Files(SharedLibsPath, "Newtonsoft.Json.dll", "SQLite.Interop.dll");
        }

        private static List<EvroRiaFile> Files(string folderPath, params string[] fileNames)
        {
            return fileNames.Select(fileName => new EvroRiaFile(folderPath, fileName)).ToList();
        }
    }
}
