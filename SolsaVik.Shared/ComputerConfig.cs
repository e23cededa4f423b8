using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace SolsaVik.Shared
{
    /// <summary>
    /// Facts about this computer. A fact that cannot be read gives a safe default (false, "" or
    /// "desktop") and a log line.
    /// </summary>
    public static class ComputerConfig
    {
        /// <summary>The first instance of a WMI query; null when there is none.</summary>
        private static ManagementObject QueryFirst(string query)
        {
            foreach (ManagementObject mo in new ManagementObjectSearcher(query).Get())
                return mo;
            return null;
        }

        public static class Networking
        {
            private static bool? partOfDomain;

            public static bool IsPartOfDomain(bool cached = true)
            {
                if (cached && partOfDomain.HasValue)
                    return partOfDomain.Value;
                try
                {
                    var mo = QueryFirst("SELECT PartOfDomain FROM Win32_ComputerSystem");
                    bool result = mo != null && Convert.ToBoolean(mo["PartOfDomain"]);
                    partOfDomain = result;
                    return result;
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to read PartOfDomain: " + e.Message, "warn");
                    return false;
                }
            }

            /// <summary>The domain name when part of a domain, else "".</summary>
            public static string GetDomain()
            {
                try
                {
                    var mo = QueryFirst("SELECT PartOfDomain, Domain FROM Win32_ComputerSystem");
                    if (mo != null && Convert.ToBoolean(mo["PartOfDomain"]))
                        return Convert.ToString(mo["Domain"]) ?? "";
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to read the domain: " + e.Message, "warn");
                }
                return "";
            }
        }

        public static class Info
        {
            public static string GetOSName()
            {
                try
                {
                    var mo = QueryFirst("SELECT Caption FROM Win32_OperatingSystem");
                    if (mo != null)
                        return Convert.ToString(mo["Caption"]) ?? "";
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to read the OS name: " + e.Message, "warn");
                }
                return "";
            }
        }

        public static class ActiveDirectory
        {
            /// <summary>
            /// The values of the first Azure AD join entry plus "joinType" = "1"; empty when the
            /// device is not Azure AD joined.
            /// </summary>
            public static Dictionary<string, string> GetAzureJoinInfo()
            {
                var info = new Dictionary<string, string>();
                try
                {
                    using (var joinInfo = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo"))
                    {
                        var first = joinInfo == null ? null : joinInfo.GetSubKeyNames().FirstOrDefault();
                        if (first == null)
                            return info;
                        using (var entry = joinInfo.OpenSubKey(first))
                        {
                            foreach (var name in entry.GetValueNames())
                                info[name] = Convert.ToString(entry.GetValue(name));
                        }
                        info["joinType"] = "1";
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to read Azure AD join info: " + e.Message, "warn");
                }
                return info;
            }
        }

        public static class User
        {
            public static bool isElevated()
            {
                try
                {
                    return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to check elevation: " + e.Message, "warn");
                    return false;
                }
            }
        }

        public static class Query
        {
            private static readonly int[] PortableChassis = { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };

            /// <summary>"portable" for a portable chassis, else "desktop".</summary>
            public static string GetComputerType()
            {
                try
                {
                    foreach (ManagementObject mo in new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure").Get())
                    {
                        var types = mo["ChassisTypes"] as IEnumerable;
                        if (types == null || types is string)
                            continue;
                        foreach (var type in types)
                        {
                            if (PortableChassis.Contains(Convert.ToInt32(type)))
                                return "portable";
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWriter.Capture("Unable to read the chassis type: " + e.Message, "warn");
                }
                return "desktop";
            }
        }
    }
}
