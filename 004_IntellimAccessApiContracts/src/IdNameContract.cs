/*
 * Pairs an integer id with a name and is the base of DisplayNameContract.
 */
namespace IntellimAccess.Api.Contracts
{
    public class IdNameContract
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
