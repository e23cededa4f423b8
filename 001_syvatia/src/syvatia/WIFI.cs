/*
 * Reports the active Wi-Fi connection. It first scans up, non-loopback interfaces whose name
 * matches the Wi-Fi pattern to mark a NetworkAdapter as connected. It then fills in the profile
 * name and authentication from the native Wi-Fi API, and returns the adapter's text form.
 */
using ManagedNativeWifi;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

using syvatia.models;

namespace syvatia
{
    class WIFI
    {
        public static string GetWirelessProfile()
        {
            // The match is unanchored, so "Wi-Fi" or "Wi-Fi 2" anywhere in the interface name
            // counts.
            Regex regex = new Regex("Wi-Fi(\\s\\d+)?");

            var networkAdapter = new NetworkAdapter();        

            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up
                    && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && regex.IsMatch(networkInterface.Name))
                {
                    // With several matching interfaces, the last one seen sets the type.
                    networkAdapter.AdapterType = networkInterface.NetworkInterfaceType;
                    networkAdapter.Connected = true;
                }
            }

            if (networkAdapter.Connected)
            {
                // The native lookup is skipped unless a matching interface was up.
                foreach (InterfaceConnectionInfo connInfo in NativeWifi.EnumerateInterfaceConnections())
                {
                    // Each connection overwrites Name, so the last connection enumerated wins.
                    networkAdapter.Name = connInfo.ProfileName;
                    foreach (ProfileRadioPack profile in NativeWifi.EnumerateProfileRadios())
                    {
                        if (profile.IsConnected)
                        {
                            // The profile-radio scan is the same for every connection, not tied to
                            // connInfo.
                            networkAdapter.Security = profile.Document.Authentication;
                        }
                    }
                }
            }

            return networkAdapter.ToString();
        }

    }
}
