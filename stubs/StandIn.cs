// Stand-in Windows host: the shared reader and writer of the stand-in machine's state file.
// Every stand-in assembly in stubs/ compiles this file; the file's path is in WINDOWS_STANDIN.
using System;
using System.IO;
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

        /// <summary>The array at a dotted path such as "accounts", or an empty one.</summary>
        public static JArray Array(JObject state, string name)
        {
            return state.SelectToken(name) as JArray ?? new JArray();
        }
    }
}
