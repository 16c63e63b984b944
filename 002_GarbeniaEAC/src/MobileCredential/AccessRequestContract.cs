using System.ComponentModel.DataAnnotations;

namespace Garbenia.EAC.MobileCredential
{
    /// <summary>
    /// Data to send in calls to UnlockDoor
    /// </summary>
    public class AccessRequestContract : MobileCustomCredential
    {
        /// <summary>
        /// Defaults are inbound direction, the EAC default duration (-1) and an unlock sent right
        /// after the grant.
        /// </summary>
        public AccessRequestContract()
        {
            DirectionIn = true;
            Duration = -1;
            UnlockOnGrant = true;
        }

        /// <summary>
        /// Signal to submit api call Unlock command immediately after access grant
        /// </summary>
        public bool UnlockOnGrant { get; set; }
        /// <servicedoc
        /// [Optional, Default: -1]
        /// >
        /// Minutes to unlock for. -1 uses EAC's default value
        /// </servicedoc>
        public int Duration { get; set; }
        /// <servicedoc
        /// [Required]
        /// >
        /// Id of door to unlock
        /// </servicedoc>
        public int? DoorId { get; set; }
        public bool DirectionIn { get; set; }
        /// <summary>
        /// Not required here; a value-type zero stands for an unset coordinate.
        /// </summary>
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
