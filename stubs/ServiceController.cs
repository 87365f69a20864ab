// Stand-in for the Windows service manager (System.ServiceProcess), used off Windows. It reads
// the services database where Windows keeps it, one service per subkey of
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services, through the registry stand-in; the
// start type comes from the service's Start value. The stand-in runs no service, so each is
// Stopped. Only the members that src/ calls are here.
using System;
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController
    {
        private ServiceController(string serviceName, ServiceStartMode startType)
        {
            ServiceName = serviceName;
            StartType = startType;
        }

        public string ServiceName { get; }

        public ServiceStartMode StartType { get; }

        public ServiceControllerStatus Status => ServiceControllerStatus.Stopped;

        public static ServiceController[] GetServices()
        {
            var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            if (services == null) return Array.Empty<ServiceController>();

            return services.GetSubKeyNames()
                .Select(name => new ServiceController(name,
                    (ServiceStartMode)Convert.ToInt32(services.OpenSubKey(name).GetValue("Start"))))
                .ToArray();
        }
    }
}
