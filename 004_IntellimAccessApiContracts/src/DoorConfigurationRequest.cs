/*
 * Requests a configuration change for the door given by DoorId. Its ids and coordinates are
 * strings, as in DoorConfigurationContract, but without names or device fields.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorConfigurationRequest
    {
	    public int DoorId { get; set; }

	    public string Name { get; set; }

	    public string DoorTypeId { get; set; }

	    public string BehaviorId { get; set; }

	    public string TimeZoneId { get; set; }

	    public string InZoneId { get; set; }

	    public string OutZoneId { get; set; }

	    public string Reader2Mode { get; set; }

		public string Latitude { get; set; }

		public string Longitude { get; set; }
	}
}
