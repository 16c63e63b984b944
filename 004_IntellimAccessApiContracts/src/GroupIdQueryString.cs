/*
 * Query that names one group by its integer id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class GroupIdQueryString
    {
        public int GroupId { get; set; }
    }
}
