/*
 * Customer record with its zone, parent customer, type, name and requesting user; every property
 * starts at its default.
 */
namespace IntellimAccess.Api.Contracts
{
    public class CustomerDetailItem
    {
		public CustomerDetailItem()
		{
		}
		
        public int ZoneId { get; set; }

		public string CustomerId { get; set; }

		public string ParentCustomerId { get; set; }

		public string CustomerType { get; set; }

		public string CustomerName { get; set; }

		public string RequestedUser { get; set; }
	}
}
