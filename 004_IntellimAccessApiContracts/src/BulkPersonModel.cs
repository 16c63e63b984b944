/*
 * Defines the JSON shape of a person record with flat name, badge, contact and organisational
 * fields, group names, a list of Wiegand credentials, an image string and free-form custom fields.
 * Every property skips nulls, so Json.NET leaves unset fields out of the output, and a JSON null
 * on input is skipped rather than overwriting the current value. A BulkPersonModel holds any
 * number of BulkWiegandCredential entries alongside its own top-level ExternalId, SiteCode and
 * CardCode.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IntellimAccess.Api.Contracts
{
    public class BulkPersonModel
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string MiddleName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string DisplayName { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Suffix { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExternalId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SiteCode { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CardCode { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string EmployeeId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Department { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Title { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrimaryEmail { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SecondaryEmail { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Company { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Office { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Building { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Position { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LicensePlateNumber { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Notes { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CellPhoneNumber { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PrimaryExtension { get; set; }
        /// <summary>
        /// GroupNames starts as an empty list from the constructor, so it is written as [] when
        /// nothing is added; only assigning null drops it from the output.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> GroupNames { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<BulkWiegandCredential> WiegandCredentials { get; set; }
        /// <summary>
        /// Image is a plain string; no format, encoding or size is checked here.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Image { get; set; }
        /// <summary>
        /// CustomFields is not created by the constructor, so it stays null and is omitted unless
        /// the caller or the incoming JSON supplies it.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> CustomFields { get; set; }
        /// <summary>
        /// Pre-creating both lists lets callers Add without a null check, and because JSON nulls
        /// are ignored on read, an input of "WiegandCredentials": null leaves this empty list in
        /// place.
        /// </summary>
        public BulkPersonModel()
        {
            GroupNames = new List<string>();
            WiegandCredentials = new List<BulkWiegandCredential>();
        }
    }
    /// <summary>
    /// One credential with its own external id, site and card codes; the dates are kept as raw
    /// strings and no date format is checked here.
    /// </summary>
    public class BulkWiegandCredential
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExternalId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SiteCode { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string CardCode { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ExpirationDate { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ActivationDate { get; set; }
        /// <summary>
        /// Disabled is a non-nullable bool, so it can never be null and is always written, false
        /// included.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool Disabled { get; set; }
    }
}
