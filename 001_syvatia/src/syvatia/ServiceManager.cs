using System;
using System.ServiceProcess;
using System.Management;

namespace syvatia
{
    /// <summary>
    /// State and startup type of this agent's own Windows service.
    /// </summary>
    public class ServiceManager
    {
        private const string ServiceName = "SolsaVik Service";

        /// <summary>
        /// The service's status, e.g. "Running", or "NotInstalled".
        /// </summary>
        public string CheckStatus()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    return sc.Status.ToString();
                }
            }
            catch (InvalidOperationException)
            {
                return "NotInstalled";
            }
        }

        /// <summary>
        /// The startup type WMI reports, e.g. "Auto"; empty when the service is not installed.
        /// </summary>
        public string StartupType()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT StartMode FROM Win32_Service WHERE Name = '" + ServiceName + "'");
            foreach (ManagementObject service in searcher.Get())
            {
                return service["StartMode"].ToString();
            }
            return "";
        }
    }
}
