/*
 * Short event line for lists: who, door, destination zone, reason, alarm value, creation time as
 * text with an offset, and optional camera, door and person ids.
 */
namespace IntellimAccess.Api.Contracts
{
    public class EventSummaryContract
    {
        public EventSummaryContract() { }

        public string Who { get; set; }
        public string Door { get; set; }
        public string ToZone { get; set; }
        public string Reason { get; set; }
        public int? InCameraId { get; set; }
        public int? OutCameraId { get; set; }
        public int? DoorId { get; set; }
        public int? PersonId { get; set; }
        public int? Alarmed { get; set; }
        public string CreatedUTC { get; set; }
        public string CreatedUTCOffset { get; set; }
        public int Id { get; set; }
    }
}
