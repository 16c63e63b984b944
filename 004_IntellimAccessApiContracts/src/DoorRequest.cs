/*
 * DoorRequest names a door by id and also has an integer DoorIds and a serial number for callers
 * to set. DoorSerialNumberResponse pairs a door id with its serial number.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorRequest
    {
        public DoorRequest()
        {
        }

        public DoorRequest(int id)
        {
            Id = id;
        }

        public int Id { get; set; }
        public int DoorIds { get; set; }
        public string SerialNumber { get; set; }
    }

    public class DoorSerialNumberResponse
    {
	    public int Id { get; set; }
	    public string SerialNumber { get; set; }

	    public DoorSerialNumberResponse() { }

	    public DoorSerialNumberResponse(int id, string serialNumber)
	    {
		    Id = id;
		    SerialNumber = serialNumber;
	    }
    }
}
