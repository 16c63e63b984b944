/*
 * Describes one input or output point on a privilege device, linked to its device and privilege by
 * id, with a display name, a visibility flag and an Order number.
 */
namespace IntellimAccess.Api.Contracts
{
    public class PrivilegeDeviceIOContract
    {
        public PrivilegeDeviceIOContract()
        {
        }

        public int Id { get; set; }
        public int PrivilegeDeviceId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsInput { get; set; }
        public bool IsVisible { get; set; }
        public int PrivilegeId { get; set; }
        public int Order { get; set; }
    }
}
