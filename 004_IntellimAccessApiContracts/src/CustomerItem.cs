/*
 * Pairs a customer's name with its string customer id.
 */
namespace IntellimAccess.Api.Contracts
{
    public class CustomerItem
    {
		public string CustomerName { get; set; }
		public string CustomerId { get; set; }
    }
}
