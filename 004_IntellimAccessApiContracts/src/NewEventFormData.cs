/*
 * Submits a new event: who raised it and on which device, its category, action, reason and result,
 * the person and zones involved, and a DateTime creation time with an offset. It also holds
 * location, card codes, optional door, credential and system zone ids, and device specifier and
 * I/O text.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class NewEventFormData
    {
        public NewEventFormData() { }

        /// <summary>
        /// Marked obsolete with error set to true, so any call to this two-string constructor fails
        /// to compile; its arguments are not used.
        /// </summary>
        [Obsolete("Included for old peripheral plugins", true)]
        public NewEventFormData(string x, string y) { }
        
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
        public DateTime CreatedUTC { get; set; }
        public string CreatedUTCOffset { get; set; }
        public string Location { get; set; }
        public string SiteCode { get; set; }
        public string CardCode { get; set; }
        public int? DoorId { get; set; }
        public int? CredentialId { get; set; }
        public int? SystemZoneId { get; set; }
        public string DeviceSpecifier { get; set; }
        public string DeviceIO { get; set; }
    }
}
