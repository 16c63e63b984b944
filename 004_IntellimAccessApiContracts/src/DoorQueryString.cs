/*
 * Paging and sorting query from QueryStringBase, narrowed to one door id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorQueryString : QueryStringBase
    {
        public DoorQueryString()
        {
        }
        public int DoorId { get; set; }
    }
}
