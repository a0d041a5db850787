/*
 * Each test builds a Machine, runs StubInstaller or OverrideTool through it, and checks the files,
 * registry values and service states the run leaves there. The tests cover both install paths,
 * uninstall, the log file, arguments the installer refuses, and the override code. Test
 * parallelization is off for the assembly, so only one Machine is in use at a time.
 */
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StubInstaller.Tests
{
    public class StubInstallerJobTests
    {
        /// <summary>
        /// Ends in a backslash so that a service name can be appended directly.
        /// </summary>
        private const string Services = @"SYSTEM\CurrentControlSet\Services\";
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void InstallThroughNet8InstallerPutsTheFilesInPlaceAndStartsTheServices()
        {
            using (Machine machine = new Machine())
            {
                // Major version 8 takes the Net8Installer path in Program.Install.
                Assert.Equal(0, machine.Install("8.0.0", "installkey=INSTALL-KEY-1"));

                var files = EvroRiaFileManager.GetRuntimeCoreFiles().Concat(EvroRiaFileManager.GetRuntimeDesktopFiles()).Concat(EvroRiaFileManager.GetSharedFiles()).Concat(EvroRiaFileManager.GetMainFiles());
                Assert.All(files, file => Assert.True(machine.Exists(file.RunningFileFullPath), file.RunningFileFullPath));
                Assert.True(machine.Exists("drivers/EvroRiaDriver.sys"));
                foreach (string service in new[] { "EvroRiaService", "EvroRiaDriver", "HealthTLService" })
                {
                    // 4 is ServiceControllerStatus.Running, the value the service controller
                    // writes on Start.
                    Assert.Equal("4", machine.Value(Services + service, "Status"));
                }
                Assert.Equal("INSTALL-KEY-1", machine.Value(@"SOFTWARE\EvroRia", "GroupKey"));
                Assert.Contains(machine.Url, machine.Value(@"SOFTWARE\EvroRia", "APIServers"));
            }
        }

        [Fact]
        public void InstallThroughNet451InstallerWritesCustomValuesConfigTrayAndMonitorMode()
        {
            using (Machine machine = new Machine())
            {
                // Major version 7 takes the Net451Installer path, the only one given the
                // customvalue arguments. Each is name:value, and the second shows that only the
                // first colon splits, since its value keeps its own colons.
                Assert.Equal(0, machine.Install("7.5.0", "installkey=INSTALL-KEY-2", "customvalue=Site:Berlin", "customvalue=Home:https://intranet.example:8443"));

                Assert.Equal("Berlin", machine.Value(@"SOFTWARE\EvroRia\CustomValues", "Site"));
                Assert.Equal("https://intranet.example:8443", machine.Value(@"SOFTWARE\EvroRia\CustomValues", "Home"));
                Assert.True(machine.Exists("EvroRia/EvroRiaService.exe.config"));
                // Keeps the quotes that Installer.InstallEvroRiaTray puts around the tray path.
                Assert.Equal("\"EvroRia/EvroRiaTray.exe\"", machine.Value(Run, "EvroRiaTray"));
                Assert.Equal("1", machine.Value(@"SOFTWARE\EvroRia", "MonitorMode"));
                Assert.Equal("http://127.0.0.1:3128", machine.Value(@"SOFTWARE\EvroRia", "ProxySetting"));
                Assert.Equal("4", machine.Value(Services + "EvroRiaService", "Status"));
            }
        }

        [Fact]
        public void UninstallRemovesServicesFoldersRegistryAndBrowserPolicy()
        {
            const string chromePolicy = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
            using (Machine machine = new Machine())
            {
                Assert.Equal(0, machine.Install("7.5.0", "installkey=INSTALL-KEY-1"));
                // Lists value "3" as a browser policy entry, so that uninstall's
                // WebExtensionRegistryHelper step has something to remove; the Chrome policy key
                // is expected to be gone afterwards.
                machine.SetValue(@"SOFTWARE\EvroRia", "WebControlBrowserPolicyKeyNames", "string", "[{\"BrowserType\":1,\"EnforceListKeyName\":\"3\"}]");
                machine.SetValue(chromePolicy, "3", "string", "extensionid;https://extensions.vendor.example/update");

                Assert.Equal(0, machine.Run("StubInstaller", "uninstall"));

                foreach (string service in new[] { "EvroRiaService", "EvroRiaDriver", "HealthTLService" })
                {
                    Assert.False(machine.KeyExists(Services + service), service);
                }
                Assert.False(machine.Exists("EvroRia"));
                Assert.False(machine.Exists("HealthTLService"));
                Assert.False(machine.Exists("drivers/EvroRiaDriver.sys"));
                Assert.False(machine.KeyExists(@"SOFTWARE\EvroRia"));
                Assert.Null(machine.Value(Run, "EvroRiaTray"));
                Assert.False(machine.KeyExists(chromePolicy));
            }
        }

        [Fact]
        public void LogWritesTheRunsLogToItsFile()
        {
            // The log folder sits beside the built installer, not in the Machine. The folder's
            // files are listed before and after the run to find the one new log, which is deleted
            // at the end.
            string logFolder = Path.Combine(Machine.Root, "src", "bin", "Debug", "net48", "StubLogs");
            string[] before = Directory.Exists(logFolder) ? Directory.GetFiles(logFolder) : new string[0];
            using (Machine machine = new Machine())
            {
                // "log" alone gives no key, so the run ends with 1 but still writes its error to
                // the file.
                Assert.Equal(1, machine.Run("StubInstaller", "log"));
            }
            string logFile = Assert.Single(Directory.GetFiles(logFolder).Except(before));
            Assert.Contains("Error: An installkey or a key is required.", File.ReadAllText(logFile));
            File.Delete(logFile);
        }

        [Theory]
        [InlineData("version=8.0.0", "An installkey or a key is required.")]
        [InlineData("installkey=INSTALL-KEY-1", "A version is required.")]
        [InlineData("installkey=UNKNOWN-KEY version=8.0.0", "Failed to Validate API")]
        [InlineData("key=1b4e28ba-2fa1-11d2-883f-0016d3cca427 version=7.5.0", "Version 7.5.0 needs .NET Framework 4.5.1 or later.")]
        public void CheckedMistakesExitWithOneAndInstallNothing(string args, string error)
        {
            using (Machine machine = new Machine())
            {
                // .NET Framework 4.5's Release value, below 4.5.1's.
                machine.SetValue(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", "int", "378389");

                // apiurl and updateurl point the run at the Machine's own server, so the
                // UNKNOWN-KEY case reaches the key check there.
                Assert.Equal(1, machine.Run("StubInstaller", "apiurl=" + machine.Url, "updateurl=" + machine.Url, args));

                Assert.Contains(error, machine.Output);
                // Nothing is installed: there is no EvroRia folder and no CustomValues key.
                Assert.False(machine.Exists("EvroRia"));
                Assert.False(machine.KeyExists(@"SOFTWARE\EvroRia\CustomValues"));
            }
        }
    }

    public class OverrideToolJobTests
    {
        [Fact]
        public void TheRightCodePutsTheMachineInOverrideModeAndAWrongOneDoesNot()
        {
            using (Machine machine = new Machine())
            {
                Directory.CreateDirectory(Path.Combine(machine.Folder, "EvroRia"));
                // ORC holds the upper-case SHA-256 of the right code; SORC is left empty.
                string orc = OverrideTool.Crypto.GenerateSHA256("2468-1357").ToUpper();
                machine.SetValue(@"SOFTWARE\EvroRia", "ComputerSettingsV6", "string", "{\"ORC\":\"" + orc + "\",\"SORC\":\"\"}");

                // A wrong code exits with 1 and leaves no override file.
                Assert.Equal(1, machine.Run("OverrideTool", "1111-2222"));
                Assert.False(machine.Exists(OverrideTool.Common.Settings.OVERRIDE_CODE_FILE));

                Assert.Equal(0, machine.Run("OverrideTool", "2468-1357"));
                // The right code is written to the override file exactly as it was given.
                Assert.Equal("2468-1357", File.ReadAllText(Path.Combine(machine.Folder, OverrideTool.Common.Settings.OVERRIDE_CODE_FILE)));
            }
        }
    }
}
