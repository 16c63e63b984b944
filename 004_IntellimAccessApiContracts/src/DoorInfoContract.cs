/*
 * Summary of a door for display: name, state, device status, update and event flags, zone names
 * for both readers, and the device's address, MAC address, serial number and id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorInfoContract
    {
        public DoorInfoContract() { }
        public string Name { get; set; }
        public string State { get; set; }
        public bool NeedsUpdate { get; set; }
        public string DeviceStatus { get; set; }
        public bool HasEvents { get; set; }
        public string Reader1Zone { get; set; }
        public string Reader2Zone { get; set; }
        public string Address { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public int Id { get; set; }
    }
}
