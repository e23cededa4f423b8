// Stand-in Windows host: System.ServiceProcess.ServiceController (the Service Control Manager)
// over the state file's wmi root\cimv2 Win32_Service instances; Start and Stop write State back.
using System.ComponentModel;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace System.ServiceProcess
{
    public class ServiceController : Component
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        /// <summary>The service's key name; the given name when no such service is installed.</summary>
        public string ServiceName
        {
            get
            {
                JObject service = FindService(StandInState.Load(), name);
                return service == null ? name : (string)service["Name"];
            }
        }

        public string DisplayName
        {
            get { return (string)Open(StandInState.Load())["DisplayName"]; }
        }

        /// <summary>Read from the state file each time.</summary>
        public ServiceControllerStatus Status
        {
            get { return ParseState((string)Open(StandInState.Load())["State"]); }
        }

        public void Start()
        {
            JObject state = StandInState.Load();
            JObject service = Open(state);
            string serviceName = (string)service["Name"];
            if (IsDisabled(service))
                throw new InvalidOperationException("Cannot start service " + serviceName + " on computer '.'.",
                    new Win32Exception(1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it"));
            if (ParseState((string)service["State"]) == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot start service " + serviceName + " on computer '.'.",
                    new Win32Exception(1056, "An instance of the service is already running"));
            service["State"] = "Running";
            StandInState.Save(state);
        }

        public void Stop()
        {
            JObject state = StandInState.Load();
            JObject service = Open(state);
            if (ParseState((string)service["State"]) == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException("Cannot stop " + (string)service["Name"] + " service on computer '.'.",
                    new Win32Exception(1062, "The service has not been started"));
            service["State"] = "Stopped";
            StandInState.Save(state);
        }

        /// <summary>Nothing is cached, so there is nothing to refresh.</summary>
        public void Refresh()
        {
        }

        private JObject Open(JObject state)
        {
            JObject service = FindService(state, name);
            if (service == null)
                throw new InvalidOperationException("Cannot open " + name + " service on computer '.'.",
                    new Win32Exception(1060, "The specified service does not exist as an installed service"));
            return service;
        }

        /// <summary>The Win32_Service instance named (or display-named) so, matched case-insensitively.</summary>
        private static JObject FindService(JObject state, string name)
        {
            JObject cimv2 = (state["wmi"] as JObject)?.GetValue(@"root\cimv2", StringComparison.OrdinalIgnoreCase) as JObject;
            JArray services = cimv2?.GetValue("Win32_Service", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
            foreach (JObject service in services)
            {
                if (string.Equals((string)service["Name"], name, StringComparison.OrdinalIgnoreCase))
                    return service;
            }
            foreach (JObject service in services)
            {
                if (string.Equals((string)service["DisplayName"], name, StringComparison.OrdinalIgnoreCase))
                    return service;
            }
            return null;
        }

        /// <summary>Registry Start value 4 when present, else the state's StartMode "Disabled".</summary>
        private static bool IsDisabled(JObject service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + (string)service["Name"]))
            {
                object start = key?.GetValue("Start");
                if (start != null)
                    return Convert.ToInt32(start) == 4;
            }
            return string.Equals((string)service["StartMode"], "Disabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>WMI State text ("Running", "Stop Pending", …) as the enum.</summary>
        private static ServiceControllerStatus ParseState(string state)
        {
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (state ?? "").Replace(" ", ""), true);
        }
    }
}
