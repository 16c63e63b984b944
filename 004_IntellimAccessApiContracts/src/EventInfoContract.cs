/*
 * Describes one recorded event for clients: who raised it, on which device, and its category,
 * action, reason and result. It also holds the person's name, the zones crossed, the creation time
 * as text with an offset, location, card codes, and optional door, camera and person ids.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class EventInfoContract
    {
        public EventInfoContract() { }

        public bool? Alarmed { get; set; }
        public string Manufacturer { get; set; }
        public string Author { get; set; }
        public string Device { get; set; }

        public string Category { get; set; }

        public string Action { get; set; }

        public string Reason { get; set; }

        public string Result { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string FromZone { get; set; }

        public string ToZone { get; set; }

        /// <summary>
        /// CreatedUTC is a string here, whereas NewEventFormData takes it as a DateTime.
        /// </summary>
        public string CreatedUTC { get; set; }
        public string CreatedUTCOffset { get; set; }

        public string Location { get; set; }
        
        public string SiteCode { get; set; }
        public string CardCode { get; set; }
        public int? DoorId { get; set; }

        public int? CameraId { get; set; }

        public int? PersonId { get; set; }
        
        public int Id { get; set; }
        
    }
}
