/*
 * Gives each integration test an isolated temporary folder that acts as its HOME, its working
 * directory and its Mono registry root. Programs run under bash through the repository's stubs/run
 * script, with that folder's environment. Root is found once per process by walking up from the
 * test binaries. Folder and Port are set when the instance is created, so Url, Install and the
 * registry helpers all refer to the same place. Registry values are read and written directly as
 * values.xml files, so a test can seed or inspect them around Run, and Dispose deletes the whole
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace StubInstaller.Tests
{
    /// <summary>
    /// A machine of its own for a test: a working folder that stands in for its drive, with its
    /// registry inside, where the programs run through stubs/run with the vendor server stand-in on
    /// a free loopback port.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        public static readonly string Root = FindRoot();

        public Machine()
        {
            Directory.CreateDirectory(Folder);
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid().ToString("N"));
        public int Port { get; } = FreePort();
        public string Url => "http://127.0.0.1:" + Port;
        public string Output { get; private set; }

        public int Run(string program, params string[] args)
        {
            // The program name and arguments are joined into one command string that bash parses,
            // so each argument has to be a single shell word.
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", Path.Combine(Root, "stubs", "run") + " " + program + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            // Pointing Mono's registry, the vendor port and HOME at this machine keeps the child's
            // state inside Folder, where KeyExists and Value can later read it.
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            startInfo.EnvironmentVariables["VENDOR_PORT"] = Port.ToString();
            startInfo.EnvironmentVariables["HOME"] = Folder;
            using (Process process = Process.Start(startInfo))
            {
                // Standard output is read to the end before WaitForExit, so the child can never
                // block on a full output pipe while the test waits for it to exit.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public int Install(string version, params string[] args)
        {
            return Run("StubInstaller", new[] { "version=" + version, "apiurl=" + Url, "updateurl=" + Url }.Concat(args).ToArray());
        }

        public bool Exists(string path)
        {
            return File.Exists(Path.Combine(Folder, path)) || Directory.Exists(Path.Combine(Folder, path));
        }

        /// <summary>
        /// Mono keeps each HKLM key as a lower-case folder with its values in values.xml.
        /// </summary>
        public bool KeyExists(string key)
        {
            return Directory.Exists(KeyFolder(key));
        }

        public string Value(string key, string name)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            // Returns the text of the first value element whose name attribute matches, or null
            // when either the file or that value is missing.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name)?.Value : null;
        }

        public void SetValue(string key, string name, string type, string value)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            Directory.CreateDirectory(KeyFolder(key));
            XDocument values = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            // The new entry is appended without removing an earlier one of the same name, so after
            // a repeat Value still returns the first entry.
            values.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
            values.Save(file);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped right
            // away so that another listener can bind the same number.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private string KeyFolder(string key)
        {
            // For example, SOFTWARE\EvroRia becomes Folder/registry/LocalMachine/software/evroria.
            return Path.Combine(Folder, "registry", "LocalMachine", key.ToLower().Replace('\\', '/'));
        }

        private static string FindRoot()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "stubs", "run")))
            {
                // BaseDirectory ends with a slash, and without TrimEnd GetDirectoryName would only
                // drop that slash and the loop would never move up.
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }
    }
}
