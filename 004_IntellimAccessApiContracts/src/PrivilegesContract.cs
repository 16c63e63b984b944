/*
 * Empty class with only a parameterless constructor; it carries no data.
 */
namespace IntellimAccess.Api.Contracts
{
    public class PrivilegesContract
    {
        public PrivilegesContract()
        {
        }
    }
}
