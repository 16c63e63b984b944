/*
 * Asks for an email built from a named template. Recipients are given as group ids and person ids
 * for each of to, cc and bcc. It also holds attachments, Who, What, Where and When values, and an
 * optional event id.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class EmailTemplateContract
    {
        /// <summary>
        /// Creates all seven lists empty so recipients can be appended without null checks; the
        /// strings and EventId stay null.
        /// </summary>
        public EmailTemplateContract()
        {
            ToGroupIds = new List<string>();
            CcGroupIds = new List<string>();
            BccGroupIds = new List<string>();
            ToPersonIds = new List<string>();
            CcPersonIds = new List<string>();
            BccPersonIds = new List<string>();
            Attachments = new List<string>();
        }

        public string TemplateName { get; set; }
        public List<string> ToGroupIds { get; set; }
        public List<string> CcGroupIds { get; set; }
        public List<string> BccGroupIds { get; set; }
        public List<string> ToPersonIds { get; set; }
        public List<string> CcPersonIds { get; set; }
        public List<string> BccPersonIds { get; set; }
        public List<string> Attachments { get; set; }
        public string Who { get; set; }
        public string What { get; set; }
        public string Where { get; set; }
        public string When { get; set; }
        public int? EventId { get; set; }
    }
}
