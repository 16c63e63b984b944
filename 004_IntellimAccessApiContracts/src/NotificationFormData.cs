/*
 * Requests a notification with a custom message, subject, template, channel and recipient group
 * ids, plus optional credential type and event ids. The group id list starts as null.
 */
namespace IntellimAccess.Api.Contracts
{
    using System.Collections.Generic;

    public class NotificationFormData
    {
        public string CustomMessage { get; set; }
        public string Subject { get; set; }
        public string TemplateName { get; set; }
        public int? CredentialTypeId { get; set; }
        public int? EventId { get; set; }
        public List<string> ToGroupIds { get; set; }
        public string Channel { get; set; }
    }
}
