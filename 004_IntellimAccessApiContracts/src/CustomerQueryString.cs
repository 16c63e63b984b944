/*
 * Paging and sorting query from QueryStringBase, narrowed to one customer id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class CustomerQueryString : QueryStringBase
    {
        public CustomerQueryString()
        {
        }

        public string CustomerId { get; set; }
    }
}
