/*
 * Holds one device's details, filled from its getdata.json reply; a failed query leaves every
 * property null.
 */
namespace BraviLin.Models
{
    class Device
    {
        public string Hostname { get; set; }
        public string Sha { get; set; }
        public string Tag { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string Uptime { get; set; }
        public string DeviceType { get; set; }
    }
}
