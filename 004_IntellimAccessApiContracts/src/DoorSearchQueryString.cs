/*
 * Text search query over doors, optionally limited to DoorIds, which starts as an empty list.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class DoorSearchQueryString : SearchQueryStringBase
    {
        public DoorSearchQueryString()
        {
           DoorIds = new List<int>();
        }

        public List<int> DoorIds { get; set; }
    }
}
