// Stand-in for the ManagedNativeWifi package (Native Wifi API wrapper): the stand-in machine's
// wireless interfaces and profiles, the state file's "wifi" object.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace ManagedNativeWifi
{
    public enum AuthenticationMethod
    {
        None,
        Open,
        Shared,
        WPA_Enterprise,
        WPA_Personal,
        WPA2_Enterprise,
        WPA2_Personal,
        WPA3_Enterprise,
        WPA3_Personal
    }

    public class InterfaceConnectionInfo
    {
        public string ProfileName { get; internal set; }
    }

    public class ProfileDocument
    {
        public AuthenticationMethod Authentication { get; internal set; }
    }

    public class ProfileRadioPack
    {
        public string Name { get; internal set; }
        public bool IsConnected { get; internal set; }
        public ProfileDocument Document { get; internal set; }
    }

    public static class NativeWifi
    {
        /// <summary>One connection for each connected interface.</summary>
        public static IEnumerable<InterfaceConnectionInfo> EnumerateInterfaceConnections()
        {
            return StandInState.Array(StandInState.Load(), "wifi.interfaces").OfType<JObject>()
                .Where(i => (bool?)i["IsConnected"] ?? false)
                .Select(i => new InterfaceConnectionInfo { ProfileName = (string)i["ProfileName"] ?? "" })
                .ToList();
        }

        public static IEnumerable<ProfileRadioPack> EnumerateProfileRadios()
        {
            return StandInState.Array(StandInState.Load(), "wifi.profiles").OfType<JObject>()
                .Select(p => new ProfileRadioPack
                {
                    Name = (string)p["Name"] ?? "",
                    IsConnected = (bool?)p["IsConnected"] ?? false,
                    Document = new ProfileDocument { Authentication = ParseAuthentication((string)p["Authentication"]) }
                })
                .ToList();
        }

        /// <summary>Matches a state name such as "WPA2Personal" case-insensitively, ignoring '_'.</summary>
        private static AuthenticationMethod ParseAuthentication(string name)
        {
            string wanted = (name ?? "").Replace("_", "");
            foreach (AuthenticationMethod method in Enum.GetValues(typeof(AuthenticationMethod)))
            {
                if (string.Equals(method.ToString().Replace("_", ""), wanted, StringComparison.OrdinalIgnoreCase))
                    return method;
            }
            return AuthenticationMethod.None;
        }
    }
}
