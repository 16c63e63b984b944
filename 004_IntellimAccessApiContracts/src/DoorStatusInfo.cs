/*
 * Full status picture of one door for display. It covers identity and naming, door and lock state
 * flags, bypass and override flags, device and firmware details, battery, customer, door type and
 * zone information, and online, pending and update data. The battery appears twice: as nullable
 * BatteryStatus and as plain BatteryLevel.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class DoorStatusInfo
    {
        public DoorStatusInfo() { }

        public int Id { get; set; }
        public string Name { get; set; }
        public string DoorName { get; set; }
        public string State { get; set; }

        /// <summary>
        /// These door state flags are independent booleans, and nothing here ties them together, so
        /// any combination can be set.
        /// </summary>
        public bool IsOpen { get; set; }
        public bool IsOpened { get; set; }
        public bool IsForcedOpen { get; set; }
        public bool IsHeldOpen { get; set; }
        public bool IsLockdown { get; set; }
        public bool IsLocked { get; set; }
        public bool InputBypassed { get; set; }
        public bool OutputOverridden { get; set; }
        public bool ServiceOverridden { get; set; }
        public string DeviceStatus { get; set; }
        public string Reader1Zone { get; set; }
        public string Reader2Zone { get; set; }
        public string Address { get; set; }
        public string MacAddress { get; set; }
        public string SerialNumber { get; set; }
        public bool NeedsUpdate { get; set; }
        public bool HasEvents { get; set; }
        public int RefreshRate { get; set; }
        /// <summary>
        /// BatteryStatus is nullable, so "not reported" can be told apart from zero; BatteryLevel
        /// has no such state and defaults to 0.
        /// </summary>
        public int? BatteryStatus { get; set; }
        public string FWRevision { get; set; }
        public string PluginName { get; set; }
        public int BatteryLevel { get; set; }
        public string LastCommunicationTime { get; set; }
        public string CustomerName { get; set; }
        public int CustomerZone { get; set; }
        public string DoorType { get; set; }
        public string DoorBehavior { get; set; }
        public string DoorSpecifier { get; set; }
        public string Zone1Name { get; set; }
        public string Zone2Name { get; set; }
        public string ReaderInZone { get; set; }
        public string ReaderOutZone { get; set; }
        public string DeviceId { get; set; }
        public string StatusDoor { get; set; }
        public string StatusLock { get; set; }
        public string StatusOpen { get; set; }
        
        public bool IsOnline { get; set; }

        public bool IsPending { get; set; }
        
        /// <summary>
        /// Both UTC timestamps are non-nullable DateTime values, so a record that is never filled
        /// holds DateTime.MinValue.
        /// </summary>
        public DateTime LastUpdateSuccessUTC { get; set; }
        
        public DateTime LastCommunicationUTC { get; set; }
        
        public bool LastUpdateFailed { get; set; }
        
        public int Port { get; set; }
    }
}
