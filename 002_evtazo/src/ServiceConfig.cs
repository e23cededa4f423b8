using System;
using System.Linq;
using System.Management;
using SolsaVik.Shared;

namespace evtazo
{
    /// <summary>
    /// Facts about this computer that the fixes depend on. The WMI-backed ones are read on each use.
    /// </summary>
    class ServiceConfig
    {
        /// <summary>
        /// The service's root folder, the same one the helper program uses.
        /// </summary>
        public static readonly string ROOT_DIR = Environment.GetEnvironmentVariable("SystemDrive") + @"\ProgramData\SolsaVik";

        public static readonly bool is64bit = Environment.Is64BitOperatingSystem;

        /// <summary>
        /// ProductType 1 is a workstation; 2 (domain controller) and 3 (server) are servers.
        /// </summary>
        public static bool isServer
        {
            get
            {
                foreach (ManagementObject os in new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem").Get())
                {
                    return Convert.ToInt32(os["ProductType"]) != 1;
                }

                return false;
            }
        }

        /// <summary>
        /// The OS caption, e.g. "Microsoft Windows 10 Pro".
        /// </summary>
        public static string OS
        {
            get { return ComputerConfig.Info.GetOSName(); }
        }

        public static bool isDomainComputer
        {
            get { return ComputerConfig.Networking.IsPartOfDomain(); }
        }

        /// <summary>
        /// "server", "enterprise", "education", "pro" or "home" as named in the caption; "" when none is.
        /// </summary>
        public static string OS_EDITION
        {
            get
            {
                var words = OS.ToLowerInvariant().Split(' ');
                foreach (var edition in new[] { "server", "enterprise", "education", "pro", "home" })
                {
                    if (words.Contains(edition))
                    {
                        return edition;
                    }
                }

                // Older captions spell it out, e.g. "Windows 7 Professional".
                return words.Contains("professional") ? "pro" : "";
            }
        }
    }
}
