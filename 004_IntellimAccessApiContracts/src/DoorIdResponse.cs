/*
 * Response body that carries only a door id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorIdResponse
    {
        public int DoorId { get; set; }
    }
}
