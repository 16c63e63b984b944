/*
 * Gives new device details for the door DoorId: type, serial, MAC address, date code, IP address
 * and port.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorReplaceRequest
    {
        public int DoorId { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }
        public string DateCode { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
    }
}
