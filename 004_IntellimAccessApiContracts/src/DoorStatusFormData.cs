/*
 * Carries a door status change for a set of doors and I/O points. It holds a lock status,
 * duration, revert and lockdown bypass choices, plus expander address, energized and update status
 * settings.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class DoorStatusFormData
    {
        /// <summary>
        /// Sets the id, name, lock status, duration and both id lists from the arguments; the other
        /// nullable settings stay null.
        /// </summary>
        public DoorStatusFormData(int id, string name, LockStatus lockstatus, bool lockdown, int duration, List<int> doorIds, List<int> outputIds)
        {
            Id = id;
            Name = name;
            LockStatus = lockstatus;
            Duration = duration;
            DoorIds = doorIds;
            IOIds = outputIds;
        }

        /// <summary>
        /// Only DoorIds starts as an empty list, while IOIds and IONames stay null until set.
        /// </summary>
        public DoorStatusFormData()
        {
            DoorIds = new List<int>();
        }

        public int? Id { get; set; }
        public string Name { get; set; }
        public LockStatus? LockStatus { get; set; }

        public int? Duration { get; set; }

        public bool? Revert { get; set; }

        public bool? LockdownBypass { get; set; }

        public List<int> DoorIds { get; set; }

        public List<int> IOIds { get; set; }

        public List<string> IONames { get; set; }

        public int ExpanderAddress { get; set; }

        public bool Energized { get; set; }

        public UpdateStatus? UpdateStatus { get; set; }
    }
}
