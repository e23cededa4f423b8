using System.Net.NetworkInformation;
using ManagedNativeWifi;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace syvatia.models
{
    /// <summary>
    /// The Wi-Fi adapter as the wifi-profile command reports it; ToString is the printed JSON line.
    /// </summary>
    class NetworkAdapter
    {
        public NetworkInterfaceType AdapterType { get; set; }
        public bool Connected { get; set; }
        public string Name { get; set; }
        public AuthenticationMethod Security { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new StringEnumConverter());
        }
    }
}
