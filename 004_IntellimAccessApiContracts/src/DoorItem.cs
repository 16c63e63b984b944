/*
 * Identifies a door by its integer id only.
 */
namespace IntellimAccess.Api.Contracts
{
    public class DoorItem
    {
        public DoorItem()
        { }
        public int Id { get; set; }
    }
}
