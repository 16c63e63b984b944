/*
 * Extends door status form data with behavior ids, while the base constructor still creates the
 * empty DoorIds list.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class BehaviorFormData : DoorStatusFormData
    {
        public BehaviorFormData() { }

        public List<int> BehaviorIds { get; set; }
    }
}
