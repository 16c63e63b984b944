/*
 * Describes a reader and its door by id and name; CameraId is null when no camera is set.
 */
namespace IntellimAccess.Api.Contracts
{
    public class ReaderContract
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int DoorId { get; set; }
        public string DoorName { get; set; }
        public int? CameraId{ get; set; }
    }
}
