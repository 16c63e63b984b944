using System;

namespace IntellimAccess.Api.Contracts
{
    /// <summary>
    /// Date is a DateTime, while PersonId is a string here.
    /// </summary>
    public class EventItem
    {
		public EventItem() {}
		public string Event { get; set; }
		public string Location { get; set; }
		public DateTime Date { get; set; }
		public string PersonId { get; set; }
    }
}
