/*
 * BehaviorItems holds a list of its own type, and BehaviorItem declares no members.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class BehaviorItems
    {
        public List<BehaviorItems> data;
    }

    public class BehaviorItem
    {
    }
}
