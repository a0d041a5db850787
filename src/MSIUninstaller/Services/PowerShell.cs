/*
 * Runs external commands and returns their standard output as text. ExecuteCommand starts the
 * process, logs and collects each output line, logs any error output and waits for exit. TestPath,
 * DelKey, RemItemProp and DirRecurse build powershell.exe command lines around a path, with braces
 * escaped, and hand them to ExecuteCommand.
 */
using System;
using System.Diagnostics;

namespace StubInstaller.MSIUninstaller.Services
{
    public static class PowerShell
    {
        public static string ExecuteCommand(string commandPath, string commandArguments)
        {
            // Stays empty if the process cannot start; failures are logged at the catch and not
            // rethrown, so callers get whatever output was gathered.
            var result = string.Empty;

            try
            {
                Log.Info(">> Executing: " + commandPath + " " + commandArguments);

                using (var proc = new Process
                {
	                StartInfo = new ProcessStartInfo
	                {
		                FileName = commandPath,
		                Arguments = commandArguments,
		                UseShellExecute = false,
		                RedirectStandardOutput = true,
		                RedirectStandardError = true,
		                CreateNoWindow = true
	                }
                })
                {
                    // Each line the child writes is logged and appended to result followed by a
                    // newline.
                    proc.OutputDataReceived += (s, e) =>
                    {
                        Log.Info(e.Data);
                        result += e.Data + Environment.NewLine;
                    };
                    proc.Start();
                    proc.BeginOutputReadLine();
                    // Reading standard error synchronously while standard output is read through
                    // events keeps either pipe from filling and stalling the child.
                    var error = proc.StandardError.ReadToEnd();
                    if (!string.IsNullOrEmpty(error))
                    {
                        Log.Info(error);
                    }
                    // The parameterless WaitForExit also waits for the asynchronous output handler
                    // to finish, so result is complete when returned.
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
				Log.Exception(ex);
            }
            return result;
        }

        public static bool TestPath(string path)
        {
            // A backtick is PowerShell's escape character, so each brace in the path reaches
            // Test-Path escaped.
            path = path.Replace("{", "`{").Replace("}", "`}");
            var result = ExecuteCommand("powershell.exe", "Test-Path -path \\\"" + path + "\\\"")?.ToLower() ?? "";

            // Output containing "true" counts as existing, and so does output lacking "false",
            // including empty output from a failed run; only output with "false" and no "true"
            // yields false.
            return result.IndexOf("true") >= 0 || result.IndexOf("false") < 0;
        }

        public static string DelKey(string key)
        {
            key = key.Replace("{", "`{").Replace("}", "`}");
            // Deletes the item and everything below it; errors are silenced, so a missing key
            // yields empty output rather than error text.
            var result = ExecuteCommand("powershell.exe", "del \\\"" + key + "\\\" -recurse -ErrorAction SilentlyContinue") ?? "";
            return result;
        }

        public static string RemItemProp(string key, string name)
        {
            key = key.Replace("{", "`{").Replace("}", "`}");
            // Removes the value called name from key, with errors silenced the same way as DelKey.
            return ExecuteCommand("powershell.exe", " remove-itemproperty -path \\\"" + key + "\\\" -name \\\"" + name + "\\\" -ErrorAction SilentlyContinue") ?? "";
        }

        /// <summary>
        /// Lists the key tree and joins it into one line.
        /// </summary>
        public static string DirRecurse(string RegistryRoot)
        {
            // ExecuteCommand never returns null here, so the result is the whole listing with line
            // breaks removed and ends trimmed, or empty when nothing is listed.
            RegistryRoot = RegistryRoot.Replace("{", "`{").Replace("}", "`}");
            return ExecuteCommand("powershell.exe", "dir \\\"" + RegistryRoot + "\\\" -recurse")
                ?.Replace(Environment.NewLine, "")
                .Trim();
        }
    }
}
