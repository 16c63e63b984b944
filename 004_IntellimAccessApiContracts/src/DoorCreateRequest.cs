/*
 * Describes a new door: its name, the device's identity and network details (serial, MAC, date
 * code, IP address and port), and initial settings. Those settings are integer ids, unlike the
 * string ids of DoorConfigurationRequest, and the coordinates are strings.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorCreateRequest
    {
        public string Name { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string DateCode { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int DoorTypeId { get; set; }
        public int BehaviorId { get; set; }
        public int TimeZoneId { get; set; }
        public int InZoneId { get; set; }
        public int OutZoneId { get; set; }
        public int Reader2Mode { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
    }
}
