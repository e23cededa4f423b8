/*
 * Plain data model with four settable strings describing a plug-and-play device.
 */
namespace syvatia.models
{
    class PNP_Device
    {
        public string Status { get; set; }
        public string Class { get; set; }
        public string FriendlyName { get; set; }
        public string InstanceId { get; set; }
    }
}
