// Stand-in Windows host: System.ServiceProcess.ServiceController (the Service Control Manager)
// over the state file's wmi root\cimv2 Win32_Service instances; Start and Stop write State back.
using System.ComponentModel;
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
            if (StandInState.IsDisabled(service))
                throw new InvalidOperationException("Cannot start service " + serviceName + " on computer '.'.",
                    new Win32Exception(1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it"));
            if (ParseState((string)service["State"]) == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Cannot start service " + serviceName + " on computer '.'.",
                    new Win32Exception(1056, "An instance of the service is already running"));
            // The public ServiceController.Start returns once the service control manager takes
            // the request, and the service reports StartPending until it finishes starting. This
            // stub writes Running at once, so a Status read right after already shows it.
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
            // Likewise, this Stop writes Stopped at once, with no StopPending phase. It also
            // leaves dependent services alone, which the public ServiceController.Stop stops
            // first.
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
            JArray services = StandInState.Cimv2(state, "Win32_Service");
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

        /// <summary>WMI State text ("Running", "Stop Pending", …) as the enum.</summary>
        private static ServiceControllerStatus ParseState(string state)
        {
            return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (state ?? "").Replace(" ", ""), true);
        }
    }
}
