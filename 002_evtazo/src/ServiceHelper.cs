using System;
using System.Management;
using System.ServiceProcess;
using SolsaVik.Shared;

namespace evtazo
{
    class ServiceHelper
    {
        /// <summary>
        /// Sets how a Windows service starts, through WMI's Win32_Service.ChangeStartMode. A
        /// non-zero return value is logged, not thrown.
        /// </summary>
        public static void ChangeStartMode(ServiceController svc, ServiceStartMode mode, string displayName)
        {
            var service = new ManagementObject($"Win32_Service.Name='{svc.ServiceName}'");
            var result = service.InvokeMethod("ChangeStartMode", new object[] { mode == ServiceStartMode.Automatic ? "Automatic" : mode.ToString() });

            if (Convert.ToInt32(result) != 0)
            {
                LogWriter.Capture($"Unable to set the {displayName} service to start {mode}. Error code: {result}", "error");
            }
        }
    }
}
