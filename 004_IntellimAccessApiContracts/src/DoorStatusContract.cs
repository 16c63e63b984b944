/*
 * Live status row for a door: customer and door names, and controller, lock and door status as
 * text. Battery, camera and zone ids are nullable, so they may be absent.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorStatusContract
    {
	    public int Id { get; set; }
	    public string Customer { get; set; }
	    public string Door { get; set; }
	    public string ControllerStatus { get; set; }
	    public string LockStatus { get; set; }
	    public string DoorStatus { get; set; }
	    public int? BatteryStatus { get; set; }
	    public int? InCameraId { get; set; }
	    public int? OutCameraId { get; set; }
	    public int? InZoneId { get; set; }
	    public int? OutZoneId { get; set; }
	   
    }
}
