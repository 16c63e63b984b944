/*
 * Requests by several ids, whose list starts empty, or by a single Id through IdRequestContract.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class IdsRequestContract
    {
        public IdsRequestContract()
        {
            Ids = new List<int>();
        }

        public List<int> Ids { get; set; }
    }

    public class IdRequestContract
    {
        public int Id { get; set; }
    }
}
