/*
 * Enumerations for door, lock, I/O and update states, plus models for zone status requests, zone
 * listings and scopes. ZoneStatusFormData carries a lock or I/O state for a door or a set of
 * zones, ZoneItem holds a zone with its parent, muster state and doors, and ZoneResult stores a
 * zone's values as strings, converting numeric ids in one constructor.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Closed is 0, so default(DoorStatus) reads as Closed.
    /// </summary>
    public enum DoorStatus
    {
        Closed = 0x0,
        Opened = 0x1
    }

    /// <summary>
    /// Numbering starts at 1, so default(LockStatus) is 0 and matches no named member.
    /// </summary>
    public enum LockStatus
    {
        Unlocked = 0x1,
        Locked = 0x2,
        Reverted = 0x3,
        Lockdown = 0x4,
        Normal = 0x5,
        Toggle = 0x6,
        UnLockdown = 0x7,
        BehaviorUnlock = 0x8,
        BehaviorLock = 0x9,
        ResetCycle = 0xA,
        OverrideSchedule = 0xB,
        UnlockTemporarily = 0xC,
        LockFromAccess = 0xD,
        RestoreFromUnlock = 0xE,
        RestoreLockFromAccess = 0xF
    }

    /// <summary>
    /// DeEnergized is 0, so default(IOStatus) reads as DeEnergized.
    /// </summary>
    public enum IOStatus
    {
        DeEnergized = 0x0,
        Energized = 0x1,
        Normal = 0x2
    }

    public enum UpdateStatus
    {
        Nothing = 0x0,
        Update = 0x1,
        UpdateDirty = 0x2
    }

    public class ZonesContract
    {
        public ZonesContract()
        {
        }
    }
    /// <summary>
    /// Defines an object in a Json format that is sent to a back end endpoint in 
    /// the event of a submit button being pressed.
    /// </summary>
    public class ZoneStatusFormData
    {
        public int? DoorId { get; set; }
        public string Name { get; set; }
        public LockStatus? LockStatus { get; set; }
        public int? Duration { get; set; }
        /// <summary>
        /// ZoneIds is a public field rather than a property; Json.NET still binds it, and it stays
        /// null unless set.
        /// </summary>
        public List<int> ZoneIds;
        public IOStatus? IOStatus { get; set; }

        public ZoneStatusFormData()
        {
        }

        /// <summary>
        /// Sets DoorId, Name, LockStatus, Duration and ZoneIds; IOStatus stays null, and the zone
        /// list is stored as passed, not copied.
        /// </summary>
        public ZoneStatusFormData(int doorId, string name, LockStatus lockstatus, bool lockdown, int duration,List<int> zoneIds)
        {
            DoorId = doorId;
            Name = name;
            LockStatus = lockstatus;
            Duration = duration;
            ZoneIds = zoneIds;
        }
    }

    public class ZoneItem
    {
        public ZoneItem()
        {
        }
        public int Id { get; set; }
        public int? ParentZoneId { get; set; }
        public string Name { get; set; }
        public string ZoneHierarchy { get; set; }
        public int MusterStateId { get; set; }
        public string MusterStateDescription { get; set; }
        /// <summary>
        /// Doors is not created by the constructor and stays null until set.
        /// </summary>
        public List<DoorItem> Doors { get; set; }

    }
    public class ZoneResult
    {
        public ZoneResult()
        {
            
        }
        /// <summary>
        /// Stores all four strings exactly as given.
        /// </summary>
        public ZoneResult(string friendlyValue,string actualValue, string parentZone, string zoneHierarchy)
        {
            FriendlyValue = friendlyValue;
            ActualValue = actualValue;
            ParentZone = parentZone;
            ZoneHierarchy = zoneHierarchy;
        }
        /// <summary>
        /// Converts the ids to text: actualValue 12 with parentZone null gives ActualValue "12" and
        /// ParentZone "", while parentZone 4 gives "4".
        /// </summary>
        public ZoneResult(string friendlyValue,int actualValue, int? parentZone,string zoneHierarchy)
        {
            FriendlyValue = friendlyValue;
            ActualValue = actualValue.ToString();
            ParentZone = parentZone.HasValue ? parentZone.Value.ToString():"";
            ZoneHierarchy = zoneHierarchy;
        }

        public string FriendlyValue { get; set; }
        public string ActualValue { get; set; }
        public string ParentZone { get; set; }
        public string ZoneHierarchy { get; set; }
    }

    /// <summary>
    /// Id and name pair for a scope.
    /// </summary>
    public class ScopeItem
    {
        public ScopeItem()
        {
        }
        public int Id { get; set; }
        public string Name { get; set; }
    }

}
