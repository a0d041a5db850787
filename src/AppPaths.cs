/*
 * Gives each install and runtime location one name: the service, tray, consent, elevation, BITS
 * and driver files under the program folder, the health service folder, the system driver store
 * and etc folders, and per-user and machine data folders. Get-only properties with initializers
 * are computed once when the class is first initialized, while the => properties are recomputed on
 * every read.
 */
using System;
using System.IO;

namespace StubInstaller
{
    class AppPaths
    {
        /// <summary>
        /// Static initializers run in declaration order, so this must stay above every property
        /// that combines it; if it were moved below them, they would see null and Path.Combine
        /// would throw.
        /// </summary>
        public static string ServiceFolderPath { get; } = Path.Combine(SysInfo.ProgramFilesPath, "EvroRia");

        public static string DriverInfRepositoryFolderPath => Environment.SystemDirectory + "\\DriverStore\\FileRepository";
        public static string DriversEtcFolderPath => Environment.SystemDirectory + "\\Drivers\\etc";
        public static string AppDataLocalFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\EvroRia";
        public static string AppDataRoamingFolderPath => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\EvroRia";

        public static string ServicePath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaService.exe");

        public static string HealthServiceFolderPath { get; } = Path.Combine(SysInfo.ProgramFilesPath, "HealthTLService");
        public static string HealthServicePath { get; } = Path.Combine(HealthServiceFolderPath, "HealthService.exe");

        public static string DriverAppPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaDriver.sys");
        public static string DriverInfPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaDriver.inf");
        public static string DriverSysPath { get; } = Path.Combine(Environment.SystemDirectory, "drivers", "EvroRiaDriver.sys");
        public static string ConsentPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaConsent.exe");
        public static string ElevationUIPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaElevationui.exe");
        public static string BitsDllPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaBits.dll");
        public static string TrayPath { get; } = Path.Combine(ServiceFolderPath, "EvroRiaTray.exe");
        public const string OldHealthServiceFolderPath = @"C:\ProgramData\HealthTService\";
        public const string ProgramDataFolderPath = @"C:\ProgramData\EvroRia";

    }
}
