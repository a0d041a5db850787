// Stand-in for the vendor's API and update servers: an HTTP server on 127.0.0.1 at the port given as its
// argument. The keys it knows, and the proxy set for each, come from keys.txt beside this file; the
// update server's files from repository/, matched without regard to case as the Windows server does.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VendorServer
{
    internal class Program
    {
        private static string dataPath;
        private static Dictionary<string, string> proxies;

        public static void Main(string[] args)
        {
            dataPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
            proxies = File.ReadAllLines(Path.Combine(dataPath, "keys.txt"))
                .Select(line => line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0)
                .ToDictionary(fields => fields[0], fields => fields.Length > 1 ? fields[1] : "null", StringComparer.OrdinalIgnoreCase);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Send(context, 500, Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            string path = Regex.Replace(context.Request.Url.AbsolutePath, "/+", "/").TrimEnd('/').ToLower();
            string key = context.Request.Headers["InstallKey"] ?? context.Request.Headers["Uniqueidentifier"] ?? "";
            if (path == "/api/echo")
            {
                Send(context, 200, Encoding.UTF8.GetBytes("echo"));
            }
            else if (path == "/api/deployment")
            {
                // The API's URL, as a JSON string: this server.
                bool known = proxies.ContainsKey(key);
                Send(context, known ? 200 : 401, Encoding.UTF8.GetBytes(known ? "\"" + context.Request.Url.GetLeftPart(UriPartial.Authority) + "\"" : "Unknown key"));
            }
            else if (path == "/api/deployment/getproxysetting")
            {
                Send(context, 200, Encoding.UTF8.GetBytes(proxies.TryGetValue(key, out string proxy) ? proxy : "null"));
            }
            else if (path.StartsWith("/repository/"))
            {
                SendFile(context, path.Substring(1));
            }
            else
            {
                Send(context, 404, Encoding.UTF8.GetBytes("Not found"));
            }
        }

        /// <summary>
        /// A .zip that is not a file is made from the folder of that name, which it holds whole.
        /// </summary>
        private static void SendFile(HttpListenerContext context, string relativePath)
        {
            string found = Find(relativePath);
            if (found != null && File.Exists(found))
            {
                Send(context, 200, File.ReadAllBytes(found));
                return;
            }
            found = relativePath.EndsWith(".zip") ? Find(relativePath.Substring(0, relativePath.Length - 4)) : null;
            if (found == null || !Directory.Exists(found))
            {
                Send(context, 404, Encoding.UTF8.GetBytes("Not found"));
                return;
            }
            string zipPath = Path.GetTempFileName();
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(found, zipPath, CompressionLevel.Optimal, true);
            Send(context, 200, File.ReadAllBytes(zipPath));
            File.Delete(zipPath);
        }

        private static string Find(string relativePath)
        {
            string found = dataPath;
            foreach (string part in relativePath.Split('/'))
            {
                found = Directory.Exists(found) ? Directory.GetFileSystemEntries(found).FirstOrDefault(entry => Path.GetFileName(entry).Equals(part, StringComparison.OrdinalIgnoreCase)) : null;
            }
            return found;
        }

        private static void Send(HttpListenerContext context, int statusCode, byte[] body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
