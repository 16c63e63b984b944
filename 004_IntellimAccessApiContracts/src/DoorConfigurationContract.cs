/*
 * Describes a door's configuration for clients. Each setting id (door type, behavior, time zone,
 * in zone and out zone) is a string paired with its name, alongside the reader 2 mode, the
 * device's serial number and type, and location coordinates.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorConfigurationContract
    {
	    public int Id { get; set; }

	    public string Name { get; set; }

	    public string DoorTypeId { get; set; }
	    
	    public string DoorTypeName { get; set; }

	    public string BehaviorId { get; set; }
	    
	    public string BehaviorName { get; set; }

	    public string TimeZoneId { get; set; }
	    
	    public string TimeZoneName { get; set; }

	    public string InZoneId { get; set; }
	    
	    public string InZoneName { get; set; }

	    public string OutZoneId { get; set; }
	    
	    public string OutZoneName { get; set; }

	    public string Reader2Mode { get; set; }
	    public string SerialNumber { get; set; }
	    public string DeviceType { get; set; }
	    public string Latitude { get; set; }
		public string Longitude { get; set; }
	}
}
