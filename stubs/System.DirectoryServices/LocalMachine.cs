// Stand-in Windows host: reads the stand-in machine's computer facts, local accounts and groups
// from the state file for the Active Directory and AccountManagement stand-ins.
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace System.DirectoryServices
{
    internal static class LocalMachine
    {
        /// <summary>wmi root\cimv2 Win32_ComputerSystem[0], or an empty object.</summary>
        public static JObject ComputerSystem(JObject state)
        {
            JArray systems = StandInState.Cimv2(state, "Win32_ComputerSystem");
            return systems.Count > 0 ? (JObject)systems[0] : new JObject();
        }

        /// <summary>The account named "name" or "COMPUTER\name", or with that SID; null if none.</summary>
        public static JObject FindAccount(JObject state, string identity)
        {
            string name = identity;
            int slash = identity.IndexOf('\\');
            if (slash >= 0)
            {
                string computer = (string)ComputerSystem(state)["Name"];
                if (!string.Equals(identity.Substring(0, slash), computer, StringComparison.OrdinalIgnoreCase))
                    return null;
                name = identity.Substring(slash + 1);
            }
            foreach (JObject account in StandInState.Array(state, "accounts"))
            {
                if (string.Equals((string)account["Name"], name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((string)account["SID"], identity, StringComparison.OrdinalIgnoreCase))
                    return account;
            }
            return null;
        }

        public static JObject FindGroup(JObject state, string name)
        {
            foreach (JObject group in StandInState.Array(state, "groups"))
            {
                if (string.Equals((string)group["Name"], name, StringComparison.OrdinalIgnoreCase))
                    return group;
            }
            return null;
        }
    }
}
