// Stand-in for Windows' service manager as System.ServiceProcess.ServiceController shows it. The service
// table is kept where Windows keeps it, in HKLM\SYSTEM\CurrentControlSet\Services\<name> (ImagePath, Start,
// Type); a service's state, which Windows holds in memory, is kept there too as the value Status.
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    // Read afresh from the registry on each call; the real Status is cached until
                    // Refresh is called.
                    return (ServiceControllerStatus)(int)key.GetValue("Status", (int)ServiceControllerStatus.Stopped);
                }
            }
        }

        /// <summary>
        /// As on Windows, a service whose binary is missing does not start.
        /// </summary>
        public void Start()
        {
            using (RegistryKey key = OpenService(true))
            {
                string binary = Convert.ToString(key.GetValue("ImagePath", "")).Trim('"');
                if (!File.Exists(binary))
                {
                    throw new InvalidOperationException("Cannot start service " + ServiceName + ": the system cannot find the file " + binary + ".");
                }
                // Running is set at once; on Windows, Start returns while the service may still be
                // starting.
                key.SetValue("Status", (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
            }
        }

        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                // Stopped is likewise set at once, where Windows may still report StopPending.
                key.SetValue("Status", (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Services other than drivers (Type 1 and 2).
        /// </summary>
        public static ServiceController[] GetServices()
        {
            return List(type => type != 1 && type != 2);
        }

        public static ServiceController[] GetDevices()
        {
            return List(type => type == 1 || type == 2);
        }

        /// <summary>
        /// Empty in this stub; the real ServiceController closes its service handles here.
        /// </summary>
        public void Dispose()
        {
        }

        private static ServiceController[] List(Func<int, bool> isListed)
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKeyPath))
            {
                if (services == null)
                {
                    return new ServiceController[0];
                }
                return services.GetSubKeyNames().Where(name =>
                {
                    using (RegistryKey key = services.OpenSubKey(name))
                    {
                        return isListed(Convert.ToInt32(key.GetValue("Type", 0)));
                    }
                }).Select(name => new ServiceController(name)).ToArray();
            }
        }

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + "\\" + ServiceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
            }
            return key;
        }
    }
}
