using System;
using System.Linq;
using System.ServiceProcess;

namespace WinClient.Common.Helpers
{
    /// <summary>
    /// State of a Windows service. A service that cannot be queried (missing, or no service
    /// manager, as off Windows) reads as false.
    /// </summary>
    public static class SystemServiceHelper
    {
        public static bool IsRunning(string name)
        {
            return Query(name, service => service.Status == ServiceControllerStatus.Running);
        }

        public static bool IsExist(string name)
        {
            return Query(name, service => ServiceController.GetServices().Any(s => string.Equals(s.ServiceName, service.ServiceName, StringComparison.OrdinalIgnoreCase)));
        }

        public static bool IsDisabled(string name)
        {
            return Query(name, service => service.StartType == ServiceStartMode.Disabled);
        }

        private static bool Query(string name, Func<ServiceController, bool> test)
        {
            try
            {
                using var service = new ServiceController(name);
                return test(service);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
