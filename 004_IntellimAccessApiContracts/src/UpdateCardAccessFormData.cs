/*
 * Changes card access for a site and card code across doors and people, with a reader and
 * duration. DoorIds and PersonIds are public fields, not properties.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class UpdateCardAccessFormData
    {
        public int? Id { get; set; }
        public bool PreventAccess { get; set; }
        public string SiteCode { get; set; }
        public string CardCode { get; set; }
        public List<int> DoorIds;
        public int? ReaderId { get; set; }
        public List<int> PersonIds;
        public int Duration { get; set; }
    }
}
