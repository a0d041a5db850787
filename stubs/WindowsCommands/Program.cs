// Stand-in for what the installer runs through "cmd /C" on Windows: sc.exe create, delete and failure,
// net stop, RUNDLL32's InstallHinfSection for a driver's .inf, and taskkill, takeown and icacls, which
// have nothing to do here. It works on the service table of the System.ServiceProcess stand-in, in the
// registry under HKLM\SYSTEM\CurrentControlSet\Services, and reads "\" in a path as Windows does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace WindowsCommands
{
    internal class Program
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// As cmd does, the commands joined by "&amp;&amp;" run one after another while each succeeds.
        /// </summary>
        public static int Main(string[] args)
        {
            List<string> command = new List<string>();
            foreach (string arg in args.Skip(1).Concat(new[] { "&&" }))
            {
                if (arg != "&&")
                {
                    command.Add(arg);
                    continue;
                }
                int exitCode = Run(command);
                if (exitCode != 0)
                {
                    return exitCode;
                }
                command.Clear();
            }
            return 0;
        }

        private static int Run(List<string> command)
        {
            string name = Path.GetFileNameWithoutExtension(command[0].Replace('\\', '/')).ToLower();
            List<string> args = command.Skip(1).ToList();
            switch (name)
            {
                case "sc":
                    return Sc(args);
                case "net":
                    return NetStop(args);
                case "rundll32":
                    return InstallHinfSection(args);
                case "taskkill":
                case "takeown":
                case "icacls":
                    // These do nothing in this stub; on Windows they end processes and change file
                    // ownership and permissions.
                    Console.WriteLine(name + ": nothing to do on this machine.");
                    return 0;
                default:
                    Console.Error.WriteLine("'" + command[0] + "' is not recognized as an internal or external command, operable program or batch file.");
                    return 1;
            }
        }

        /// <summary>
        /// sc.exe VERB NAME [option= value ...].
        /// </summary>
        private static int Sc(List<string> args)
        {
            string verb = args[0].ToLower();
            string name = args[1];
            string keyPath = ServicesKeyPath + "\\" + name;
            bool exists = Registry.LocalMachine.OpenSubKey(keyPath) != null;
            if (verb == "create")
            {
                if (exists)
                {
                    Console.Error.WriteLine("[SC] CreateService FAILED 1073: The specified service already exists.");
                    return 1073;
                }
                Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 2; i + 1 < args.Count; i += 2)
                {
                    options[args[i].TrimEnd('=')] = args[i + 1];
                }
                string[] startTypes = { "boot", "system", "auto", "demand", "disabled" };
                string start = options.ContainsKey("start") ? options["start"].Replace("delayed-auto", "auto") : "demand";
                // Every service created here gets Type 16, whatever type= says, and delayed-auto
                // becomes plain auto with no delayed flag. On Windows, sc.exe honours type= and
                // records the delay.
                RegisterService(name, options["binPath"], 16, Array.IndexOf(startTypes, start.ToLower()));
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if (!exists)
            {
                Console.Error.WriteLine("[SC] OpenService FAILED 1060: The specified service does not exist as an installed service.");
                return 1060;
            }
            if (verb == "delete")
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
                Console.WriteLine("[SC] DeleteService SUCCESS");
                return 0;
            }
            if (verb == "failure")
            {
                // The failure actions are not stored; sc.exe on Windows saves them in the
                // service's configuration.
                Console.WriteLine("[SC] ChangeServiceConfig2 SUCCESS");
                return 0;
            }
            Console.Error.WriteLine("sc.exe: " + verb + " is not handled here.");
            return 1;
        }

        private static int NetStop(List<string> args)
        {
            if (args.Count < 2 || args[0].ToLower() != "stop")
            {
                Console.Error.WriteLine("The syntax of this command is: NET STOP service");
                return 1;
            }
            try
            {
                ServiceController serviceController = new ServiceController(args[1]);
                if (serviceController.Status != ServiceControllerStatus.Running)
                {
                    Console.Error.WriteLine("The " + args[1] + " service is not started.");
                    return 2;
                }
                // The service is stopped at once; on Windows, net stop asks it to stop and waits
                // for it.
                serviceController.Stop();
                Console.WriteLine("The " + args[1] + " service was stopped successfully.");
                return 0;
            }
            catch (InvalidOperationException)
            {
                Console.Error.WriteLine("The service name is invalid.");
                return 2;
            }
        }

        /// <summary>
        /// RUNDLL32.EXE SETUPAPI.DLL,InstallHinfSection SECTION MODE INF: copies the section's
        /// files to the drivers folder (directory id 12, the only one a driver's .inf uses) and
        /// adds the services of SECTION.Services. As on Windows, the rest of the line is the .inf.
        /// </summary>
        private static int InstallHinfSection(List<string> args)
        {
            string infPath = string.Join(" ", args.Skip(3)).Replace('\\', '/');
            if (!File.Exists(infPath))
            {
                Console.Error.WriteLine("InstallHinfSection: the system cannot find the file " + infPath + ".");
                return 2;
            }
            Dictionary<string, List<KeyValuePair<string, string>>> inf = ReadInf(infPath);
            string driversPath = Path.Combine(Environment.SystemDirectory, "drivers");
            Directory.CreateDirectory(driversPath);
            // Only the CopyFiles and AddService directives are carried out; on Windows,
            // InstallHinfSection also runs a section's other directives, such as AddReg.
            foreach (string copySection in InfValues(inf, args[1], "CopyFiles"))
            {
                foreach (KeyValuePair<string, string> file in inf[copySection])
                {
                    File.Copy(Path.Combine(Path.GetDirectoryName(infPath), file.Key), Path.Combine(driversPath, file.Key), true);
                }
            }
            foreach (string addService in InfValues(inf, args[1] + ".Services", "AddService"))
            {
                string[] parts = addService.Split(',');
                string serviceSection = parts[2].Trim();
                string binary = InfValues(inf, serviceSection, "ServiceBinary").First().Replace("%12%", driversPath);
                RegisterService(parts[0].Trim(), binary, int.Parse(InfValues(inf, serviceSection, "ServiceType").First()), int.Parse(InfValues(inf, serviceSection, "StartType").First()));
            }
            return 0;
        }

        private static void RegisterService(string name, string binaryPath, int type, int start)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKeyPath + "\\" + name))
            {
                // Backslashes in ImagePath become slashes here; Windows keeps the path as written.
                key.SetValue("ImagePath", binaryPath.Replace('\\', '/'), RegistryValueKind.ExpandString);
                key.SetValue("Type", type, RegistryValueKind.DWord);
                key.SetValue("Start", start, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Sections by name, each a list of its lines as key and value; a line without "=" is a
        /// key with an empty value. Comments start with ";".
        /// </summary>
        private static Dictionary<string, List<KeyValuePair<string, string>>> ReadInf(string infPath)
        {
            Dictionary<string, List<KeyValuePair<string, string>>> inf = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<string, string>> section = null;
            foreach (string rawLine in File.ReadAllLines(infPath))
            {
                string line = rawLine.Split(';')[0].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = inf[line.Trim('[', ']').Trim()] = new List<KeyValuePair<string, string>>();
                }
                else if (line.Length > 0 && section != null)
                {
                    int index = line.IndexOf('=');
                    section.Add(index < 0 ? new KeyValuePair<string, string>(line, "") : new KeyValuePair<string, string>(line.Substring(0, index).Trim(), line.Substring(index + 1).Trim()));
                }
            }
            return inf;
        }

        private static IEnumerable<string> InfValues(Dictionary<string, List<KeyValuePair<string, string>>> inf, string section, string key)
        {
            return inf.ContainsKey(section) ? inf[section].Where(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value) : Enumerable.Empty<string>();
        }
    }
}
