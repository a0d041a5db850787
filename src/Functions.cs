/*
 * Static helpers that the installers call to read and change machine state. They cover registry
 * flags under HKLM, whether a service exists and what state it is in, and starting, restarting and
 * removing services through ServiceController or elevated cmd processes. They also make HTTP
 * checks against the configured API. Nothing is kept between calls, and failures are mostly logged
 * or swallowed so callers go on with default results such as false or 0.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace StubInstaller
{
	public class Functions
	{
		/// <summary>
		/// Reads PreventStop under HKLM SOFTWARE\EvroRia and returns true only when it is the
		/// integer 1; a missing key or any read or cast failure gives false.
		/// </summary>
		public static bool TamperProtectionEnabled()
		{
			bool enabled = false;
			try
			{
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\EvroRia", false);
				if (registryKey != null)
				{
					enabled = (int)registryKey.GetValue("PreventStop", 0) == 1;
					registryKey.Close();
				}
			}
			catch
			{
			}
			return enabled;
		}

		public static bool IsNet451()
		{
			bool isNet451 = false;
			try
			{
				RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", false);
				if (registryKey != null)
				{
					// A Release value at or above 378675 counts as true; a missing key leaves the
					// result false.
					isNet451 = (int)registryKey.GetValue("Release", "") >= 378675;
					registryKey.Close();
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex, "IsNet451", 59);
			}
			return isNet451;
		}

		/// <summary>
		/// Maps the service state to a code: -1 not installed, 1 running, 2 stopped, 3 any other
		/// state such as pending or paused, and 0 when the query throws.
		/// </summary>
		public static int GetServiceStatus(string serviceName)
		{
			int status = 0;
			try
			{
				if (!DoesServiceExist(serviceName))
				{
					return -1;
				}
				using (ServiceController serviceController = new ServiceController(serviceName))
				{
					if (serviceController.Status == ServiceControllerStatus.Stopped)
					{
						status = 2;
					}
					else if (serviceController.Status == ServiceControllerStatus.Running)
					{
						status = 1;
					}
					else
					{
						status = 3;
					}
				}
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			return status;
		}

		public static bool DoesServiceExist(string serviceName)
		{
			ServiceController[] services;
			// The driver is a kernel service, so it is listed by GetDevices rather than
			// GetServices; names are compared case-insensitively through ToLower.
			if (serviceName.ToLower() == "evroriadriver")
			{
				services = ServiceController.GetDevices();
			}
			else
			{
				services = ServiceController.GetServices();
			}
			return services.FirstOrDefault(s => s.ServiceName.ToLower() == serviceName.ToLower()) != null;
		}

		public static void RunCommand(string command)
		{
			if (string.IsNullOrEmpty(command))
			{
				return;
			}
			// cmd /C runs the command line and exits, and WaitForExit blocks until it finishes so
			// later steps see its effects; the exit code is not read.
			System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
			{
				Verb = "RunAs",
				FileName = "cmd",
				Arguments = "/C " + command,
				CreateNoWindow = true
			});
			process.WaitForExit();
		}

		/// <summary>
		/// Retries Start until the service reports Running or three minutes pass. Each attempt
		/// waits up to timeoutMilliseconds, and a failed attempt is logged before the next loop. If
		/// the deadline passes first, the method returns without raising anything.
		/// </summary>
		public static void StartService(string serviceName, int timeoutMilliseconds)
		{
			DateTime deadline = DateTime.UtcNow.AddMinutes(3.0);
			while (deadline > DateTime.UtcNow)
			{
				using (ServiceController serviceController = new ServiceController(serviceName))
				{
					if (serviceController.Status == ServiceControllerStatus.Running)
					{
						Log.Info(serviceName + " started");
						break;
					}
					try
					{
						serviceController.Start();
						serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMilliseconds));
					}
					catch (Exception ex)
					{
						Log.Exception(ex);
					}
				}
			}
		}

		/// <summary>
		/// Runs net stop, sc delete and taskkill on name plus ".exe", in that order, each in its
		/// own try so a failure in one does not skip the rest.
		/// </summary>
		public static void RemoveService(string name)
		{
			try
			{
				string arguments = Environment.SystemDirectory + "\\net stop " + name;
				System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					Verb = "RunAs",
					FileName = "cmd",
					Arguments = "/C " + arguments,
					CreateNoWindow = true
				});
				process.WaitForExit();
			}
			catch
			{
			}
			try
			{
				string arguments = Environment.SystemDirectory + "\\sc.exe delete " + name;
				System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					Verb = "RunAs",
					FileName = "cmd",
					Arguments = "/C " + arguments,
					CreateNoWindow = true
				});
				process.WaitForExit();
			}
			catch
			{
			}
			try
			{
				string arguments = Environment.SystemDirectory + "\\taskkill /im " + name + ".exe";
				System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
				{
					Verb = "RunAs",
					FileName = "cmd",
					Arguments = "/C " + arguments,
					CreateNoWindow = true
				});
				process.WaitForExit();
			}
			catch
			{
			}
		}

		public static void DeleteDriver(bool administrators = false)
		{
			try
			{
				if (!File.Exists(AppPaths.DriverSysPath))
				{
					return;
				}
				// Ownership and full control go to Administrators or the current user before the
				// delete, so File.Delete has rights to the file; errors are logged.
				string user = administrators ? "administrators" : Environment.UserName;
				RunCommand("takeown /f " + AppPaths.DriverSysPath + " && icacls " + AppPaths.DriverSysPath + " /grant " + user + ":F");
				File.Delete(AppPaths.DriverSysPath);
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
		}

		public static void EnableMonitorMode()
		{
			try
			{
				using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EvroRia"))
				{
					registryKey.SetValue("MonitorMode", 1, RegistryValueKind.DWord);
				}
			}
			catch (Exception ex)
			{
				Log.Error("GroupNotWriteRegistry" + ex.Message);
			}
		}

		/// <summary>
		/// Waits 5 s, then stops and starts the service under one shared time budget. For example,
		/// with 30000 ms, a stop that takes 8000 ms leaves 22000 ms for the start wait. A stop
		/// failure is logged and the start still runs.
		/// </summary>
		public static void RestartService(string serviceName, int timeoutMilliseconds)
		{
			Thread.Sleep(5000);
			ServiceController serviceController = new ServiceController(serviceName);
			try
			{
				int tickCount = Environment.TickCount;
				TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
				try
				{
					serviceController.Stop();
					Log.Info("Stopped Driver");
					serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				}
				catch (Exception ex)
				{
					Log.Error(ex.Message);
				}
				int stoppedTickCount = Environment.TickCount;
				timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stoppedTickCount - tickCount));
				serviceController.Start();
				serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
				Log.Info("Driver Restarted");
			}
			catch (Exception ex)
			{
				Log.Exception(ex);
			}
			finally
			{
				serviceController.Dispose();
			}
		}

		/// <summary>
		/// Returns the body of GET {url}/api/deployment with backslashes and quotes stripped,
		/// sending InstallKey if given and otherwise Uniqueidentifier; on failure the lowercased
		/// input URL is returned.
		/// </summary>
		public static string ValidateAPI(string apiURL, string installKey = "", string apiKey = "")
		{
			apiURL = apiURL.ToLower();
			string serverUrl = apiURL + "/api/deployment";
			string result = apiURL;
			try
			{
				using (WebClient webClient = new WebClient())
				{
					if (!string.IsNullOrEmpty(installKey))
					{
						webClient.Headers.Add("InstallKey", installKey);
					}
					else if (!string.IsNullOrEmpty(apiKey))
					{
						webClient.Headers.Add("Uniqueidentifier", apiKey);
					}
					result = webClient.DownloadString(serverUrl);
				}
				result = result.Replace("\\", "").Replace("\"", "");
			}
			catch (Exception ex)
			{
				Log.Error("Failed to Validate API - " + serverUrl + " " + Environment.NewLine + " " + ex.Message);
			}
			// When the input names either listed beta host and the answer contains the listed api
			// host string, the lowercased input URL is returned instead.
			if ((apiURL.Contains("beta.vendor.example") || apiURL.Contains("betaapi.vendor.example")) && result.Contains("api.vendor.example"))
			{
				result = apiURL;
			}
			return result;
		}

		/// <summary>
		/// Online means GET {url}/api/echo returns 200 within 1000 ms; any exception, including the
		/// WebException that HttpWebRequest raises for error statuses, yields false.
		/// </summary>
		public static bool IsOnline(string url)
		{
			bool result = false;
			try
			{
				HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url + "/api/echo");
				httpWebRequest.Timeout = 1000;
				httpWebRequest.Method = "GET";
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
				{
					if (httpWebResponse.StatusCode == HttpStatusCode.OK)
					{
						result = true;
					}
					else
					{
						Log.Info(httpWebResponse.StatusCode.ToString());
					}
				}
			}
			catch
			{
				result = false;
			}
			return result;
		}

		public static void SetProxySetting(string proxySetting)
		{
			Log.Info("Setting Proxy " + proxySetting);
			try
			{
				// Replaces the process-wide default proxy with BypassProxyOnLocal false; an
				// invalid URI is logged and the previous default stays.
				WebRequest.DefaultWebProxy = new WebProxy(new Uri(proxySetting), false);
				Log.Info("Proxy set: " + proxySetting);
			}
			catch (Exception ex)
			{
				Log.Error("Failed to set Proxy Setting: " + ex.Message);
			}
		}

		/// <summary>
		/// Fetches the group's proxy setting and stores it through Config only when the answer is
		/// neither empty nor the literal "null".
		/// </summary>
		public static void GetProxySetting()
		{
			try
			{
				using (WebClient webClient = new WebClient())
				{
					webClient.Headers.Add("InstallKey", Config.GroupKey);
					string proxySetting = webClient.DownloadString(Config.APIUrl + "/api/Deployment/GetProxySetting");
					if (!string.IsNullOrEmpty(proxySetting) && proxySetting != "null")
					{
						Config.SetProxySettingRegistry(proxySetting);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("Failed to get Proxy Settings: " + ex.Message);
			}
		}
	}
}
