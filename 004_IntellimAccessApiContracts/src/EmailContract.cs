/*
 * Describes an email with a subject, a body, to, cc and bcc recipient lists, and attachments. The
 * constructor creates all four lists empty, so callers can add entries without null checks.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class EmailContract
    {
        public EmailContract()
        {
            ToRecipients = new List<string>();
            CcRecipients = new List<string>();
            BccRecipients = new List<string>();
            Attachments = new List<string>();
        }

        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> ToRecipients { get; set; }
        public List<string> CcRecipients { get; set; }
        public List<string> BccRecipients { get; set; }
        public List<string> Attachments { get; set; }
    }
}
