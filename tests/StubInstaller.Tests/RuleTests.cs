/*
 * Unit tests that call the installer's helpers in-process. They cover the choice of API server,
 * parsing of configuration JSON, removal of browser extension policies, update file names, zip
 * extraction, API validation against a local HttpListener, packing of MSI GUIDs, mapping of hive
 * names and the PowerShell wrappers. Tests that use the registry share one process-wide temporary
 * registry: TestRegistry's static constructor sets it up and Reset clears it before each use.
 * PowerShellTests puts stub Windows commands first on PATH, so its wrappers run those stubs
 * instead of real system tools.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;
using StubInstaller.MSIUninstaller.Services;
using StubInstaller.MSIUninstaller.System;
using StubInstaller.Utilities;
using Xunit;

namespace StubInstaller.Tests
{
    /// <summary>
    /// The test process's own registry, in a folder of its own: Mono reads MONO_REGISTRY_PATH at
    /// the registry's first use, so every test that uses it calls Reset first.
    /// </summary>
    internal static class TestRegistry
    {
        static TestRegistry()
        {
            // The static constructor runs before Reset or SetAgentValue first touches Registry,
            // and a GUID-named folder keeps separate test runs apart.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N")));
        }

        public static void Reset()
        {
            // Passing false means a key that is already absent raises no error; both the agent's
            // key and the browser policy keys are cleared.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EvroRia", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
        }

        public static void SetAgentValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EvroRia"))
            {
                key.SetValue(name, value);
            }
        }
    }

    public class ApiServerTests
    {
        public ApiServerTests()
        {
            TestRegistry.Reset();
        }

        [Fact]
        public void TheLowestCostWins()
        {
            // Two servers with costs 50 and 5 are given, and the one with cost 5 is expected.
            TestRegistry.SetAgentValue("APIServers", "[{\"name\":\"http://dear\",\"cost\":50},{\"name\":\"http://cheap\",\"cost\":5}]");
            Assert.Equal("http://cheap", ApiHelper.GetAPIServer());
        }

        [Fact]
        public void ASingleServerIsTakenAsItIs()
        {
            TestRegistry.SetAgentValue("APIServers", "[{\"name\":\"http://only\",\"cost\":500}]");
            Assert.Equal("http://only", ApiHelper.GetAPIServer());
        }

        [Fact]
        public void TheDefaultAppliesWhenTheRegistryHasNone()
        {
            // Reset has left no APIServers value, so the built-in default is expected.
            Assert.Equal("https://api.vendor.example/", ApiHelper.GetAPIServer());
        }

        [Fact]
        public void AMissingCostCountsAsNoneAndABadOneGivesTheDefaultServer()
        {
            TestRegistry.SetAgentValue("APIServers", "[{\"name\":\"http://a\"},{\"name\":\"http://b\",\"cost\":3}]");
            // A missing cost is read as 0 and the entry is kept.
            Assert.Equal(new[] { "http://a 0", "http://b 3" }, Config.APIServers.Select(s => s.name + " " + s.cost));

            TestRegistry.SetAgentValue("APIServers", "[{\"name\":\"http://a\",\"cost\":\"cheap\"}]");
            // A single non-numeric cost replaces the whole list with the default server at cost
            // 10.
            Assert.Equal(new[] { "https://api.vendor.example/ 10" }, Config.APIServers.Select(s => s.name + " " + s.cost));
        }

        [Theory]
        [InlineData("{\"Name\" : \"http://a\", \"cost\":1}", "name", "http://a")]
        [InlineData("{\"cost\":12}", "cost", "12")]
        [InlineData("{\"cost\":12}", "name", "")]
        public void GetValReadsAQuotedOrBareValueWhateverTheCase(string json, string key, string value)
        {
            // The cases show that the key matches whatever its case, that a quoted value loses its
            // quotes, that a bare number is read as text and that a missing key gives an empty
            // string.
            Assert.Equal(value, Config.GetVal(json, key));
        }
    }

    public class WebExtensionRegistryHelperTests
    {
        private const string ChromePolicyPath = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallForcelist";
        private const string EdgePolicyPath = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallForcelist";

        [Fact]
        public void ParseJsonManuallyKeepsTheEntriesReadBeforeABadOne()
        {
            // The third entry has the unquoted value x. Only the two entries before it are
            // expected back.
            var policies = WebExtensionRegistryHelper.ParseJsonManually("[{\"BrowserType\":1,\"EnforceListKeyName\":\"3\"},{\"BrowserType\":2,\"EnforceListKeyName\":\"1\"},{\"BrowserType\":x,\"EnforceListKeyName\":\"4\"}]");
            Assert.Equal(new[] { "1:3", "2:1" }, policies.Select(p => p.BrowserType + ":" + p.EnforceListKeyName));
        }

        [Fact]
        public void APolicyValueGoesFromAKeyThatKeepsOthersAndTheKeyGoesOnceItWouldBeEmpty()
        {
            TestRegistry.Reset();
            // The agent's list names value "3" for browser type 1 and value "1" for type 2. The
            // test expects type 1 to reach the Chrome key and type 2 the Edge key.
            TestRegistry.SetAgentValue("WebControlBrowserPolicyKeyNames", "[{\"BrowserType\":1,\"EnforceListKeyName\":\"3\"},{\"BrowserType\":2,\"EnforceListKeyName\":\"1\"}]");
            using (RegistryKey chrome = Registry.LocalMachine.CreateSubKey(ChromePolicyPath))
            {
                chrome.SetValue("3", "agent extension");
                chrome.SetValue("4", "other extension");
            }
            using (RegistryKey edge = Registry.LocalMachine.CreateSubKey(EdgePolicyPath))
            {
                edge.SetValue("1", "agent extension");
            }

            // Chrome keeps its unrelated value "4", so only "3" is removed. Edge held nothing but
            // "1", so the whole key is expected to go.
            WebExtensionRegistryHelper.RemoveWebControlExtensions();

            using (RegistryKey chrome = Registry.LocalMachine.OpenSubKey(ChromePolicyPath))
            {
                Assert.Equal(new[] { "4" }, chrome.GetValueNames());
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(EdgePolicyPath));
        }
    }

    public class FileRulesTests
    {
        [Theory]
        [InlineData(@"c:\program files\evroria", "EvroRiaService.exe", "EvroRiaService_exe.bin")]
        [InlineData(@"c:\program files\evroria\shared\microsoft.netcore.app\8.0.8", "System.Runtime.dll", "netcore-System_Runtime_dll.bin")]
        [InlineData(@"c:\program files\evroria\shared\microsoft.windowsdesktop.app\8.0.8", "WindowsBase.dll", "windowsdesktop-WindowsBase_dll.bin")]
        public void EvroRiaFileGivesTheServersFileName(string folderPath, string fileName, string updateFileName)
        {
            // Dots become underscores and ".bin" is added; folders under the shared runtimes add a
            // netcore- or windowsdesktop- prefix.
            Assert.Equal(updateFileName, new EvroRiaFile(folderPath, fileName).UpdateFileName);
        }

        [Fact]
        public void DecompressFileExtractsAndFailsWhereAFileIsAlreadyThere()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "content"));
            File.WriteAllText(Path.Combine(folder, "content", "a.txt"), "a");
            // The archive is built from the content folder, so a.txt sits at the top level of the
            // zip.
            ZipFile.CreateFromDirectory(Path.Combine(folder, "content"), Path.Combine(folder, "content.zip"));
            try
            {
                Assert.True(FileService.DecompressFile(Path.Combine(folder, "content.zip"), Path.Combine(folder, "out")));
                Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "out", "a.txt")));
                // A second extraction into the same folder is expected to return false, because
                // a.txt is already there.
                Assert.False(FileService.DecompressFile(Path.Combine(folder, "content.zip"), Path.Combine(folder, "out")));
            }
            finally
            {
                // The finally block removes the temporary folder even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }

    public class ValidateApiTests
    {
        [Theory]
        [InlineData("", "https://api.vendor.example")]
        [InlineData("/beta.vendor.example", null)]
        public void TheServersAnswerIsTakenExceptProductionForABetaUrl(string path, string expected)
        {
            int port = Machine.FreePort();
            string apiUrl = "http://127.0.0.1:" + port + path;
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // BeginGetContext serves exactly one request, answering it with a JSON string that
                // names the production API.
                listener.BeginGetContext(result =>
                {
                    HttpListenerResponse response = listener.EndGetContext(result).Response;
                    byte[] body = Encoding.UTF8.GetBytes("\"https://api.vendor.example\"");
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }, null);
                // With no path, the server's answer is expected. When the URL contains
                // beta.vendor.example, the production answer is refused and the given URL is
                // expected back, which is what expected ?? apiUrl stands for.
                Assert.Equal(expected ?? apiUrl, Functions.ValidateAPI(apiUrl, "INSTALL-KEY-1"));
            }
        }

        [Fact]
        public void TheGivenUrlIsKeptWhenTheServerFails()
        {
            string apiUrl = "http://127.0.0.1:" + Machine.FreePort();
            // Nothing listens on that port, so the call fails. Passing the URL in upper case and
            // expecting it in lower case shows that the returned URL is lower-cased.
            Assert.Equal(apiUrl, Functions.ValidateAPI(apiUrl.ToUpper(), "INSTALL-KEY-1"));
        }
    }

    public class MsiUninstallerTests
    {
        [Fact]
        public void CompressGuidPacksAProductCode()
        {
            // Braces and dashes are dropped. The first three groups are reversed character by
            // character, and the last two have each pair of characters swapped: 90120000 becomes
            // 00002109, 0030 becomes 0300, and 0000000FF1CE becomes 000000F01FEC.
            Assert.Equal("00002109030000000000000000F01FEC", GUIDUtilities.CompressGUID("{90120000-0030-0000-0000-0000000FF1CE}"));
        }

        [Fact]
        public void HiveNamesBecomePowerShellDrivesOrNumbers()
        {
            // The full hive name becomes a PowerShell drive, and the rest of the path is
            // upper-cased.
            Assert.Equal(@"HKLM:\SOFTWARE\CLASSES", RegistryService.RegistryHiveReplace(@"HKEY_LOCAL_MACHINE\Software\Classes"));
            // The Shim variant maps hives to two-digit numbers instead, accepting both full names
            // and drive forms.
            Assert.Equal(@"03:\S-1-5-18", RegistryService.RegistryHiveReplaceShim(@"HKEY_USERS\S-1-5-18"));
            Assert.Equal(@"01:\SOFTWARE", RegistryService.RegistryHiveReplaceShim(@"HKCU:\Software"));
        }

        [Fact]
        public void OpenKeyOpensHklmAndHkcuPathsAndNoOther()
        {
            TestRegistry.Reset();
            TestRegistry.SetAgentValue("GroupKey", "INSTALL-KEY-1");
            // A current-user key is created only for this test and removed in finally.
            Registry.CurrentUser.CreateSubKey(@"Software\EvroRia.Tests").Close();
            try
            {
                using (RegistryKey key = RegistryService.OpenKey(@"HKLM:\SOFTWARE\EvroRia"))
                {
                    Assert.Equal("INSTALL-KEY-1", key.GetValue("GroupKey"));
                }
                using (RegistryKey key = RegistryService.OpenKey(@"HKCU:\Software\EvroRia.Tests"))
                {
                    Assert.Equal(@"HKEY_CURRENT_USER\Software\EvroRia.Tests", key.Name, ignoreCase: true);
                }
                // An unknown hive prefix gives null instead of a key.
                Assert.Null(RegistryService.OpenKey(@"HKXX:\SOFTWARE\EvroRia"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\EvroRia.Tests", false);
            }
        }
    }

    public class PowerShellTests
    {
        /// <summary>
        /// The path holds a space and a braced GUID, and it sits two levels below a unique
        /// temporary folder that each test deletes when it ends.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ps-" + Guid.NewGuid().ToString("N"), "Installer Cache", "{90120000-0030-0000-0000-0000000FF1CE}");

        static PowerShellTests()
        {
            // A colon-separated PATH entry placed first makes the wrappers find the stub commands
            // before any others.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Machine.Root, "stubs", "WindowsCommands") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void TestPathFindsAPathWithSpacesAndAGuidsBracesAndNotAMissingOne()
        {
            Directory.CreateDirectory(folder);
            Assert.True(PowerShell.TestPath(folder));
            Assert.False(PowerShell.TestPath(folder + "0"));
            // Going up two levels reaches the GUID-named temporary folder, so everything the test
            // created is removed.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true);
        }

        [Fact]
        public void DirRecurseListsAFolderWithSpacesAndDelKeyDeletesItAndWhatItHolds()
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "a");
            Assert.Contains("a.txt", PowerShell.DirRecurse(folder));
            // The test expects DelKey, given a folder path, to remove the folder together with its
            // subfolder and file.
            PowerShell.DelKey(folder);
            Assert.False(Directory.Exists(folder));
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(folder)), true);
        }
    }
}
