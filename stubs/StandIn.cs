// Stand-in Windows host: the shared reader and writer of the stand-in machine's state file.
// Every stand-in assembly in stubs/ compiles this file; the file's path is in WINDOWS_STANDIN.
using System;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WindowsStandIn
{
    internal static class StandInState
    {
        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("WINDOWS_STANDIN");
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException("WINDOWS_STANDIN does not name the stand-in machine's state file");
                return path;
            }
        }

        public static JObject Load()
        {
            return JObject.Parse(File.ReadAllText(FilePath));
        }

        public static void Save(JObject state)
        {
            File.WriteAllText(FilePath, state.ToString(Formatting.Indented));
        }

        /// <summary>The instances of a wmi root\cimv2 class, names matched ignoring case, or an empty array.</summary>
        public static JArray Cimv2(JObject state, string className)
        {
            JObject cimv2 = (state["wmi"] as JObject)?.GetValue(@"root\cimv2", StringComparison.OrdinalIgnoreCase) as JObject;
            return cimv2?.GetValue(className, StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
        }

        /// <summary>
        /// Whether a Win32_Service instance is disabled: the registry's Start value 4 when present, else
        /// its StartMode "Disabled".
        /// </summary>
        public static bool IsDisabled(JObject service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + (string)service["Name"]))
            {
                object start = key?.GetValue("Start");
                if (start != null)
                    return Convert.ToInt32(start) == 4;
            }
            return string.Equals((string)service["StartMode"], "Disabled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The array at a dotted path such as "accounts", or an empty one.</summary>
        public static JArray Array(JObject state, string name)
        {
            return state.SelectToken(name) as JArray ?? new JArray();
        }
    }
}
