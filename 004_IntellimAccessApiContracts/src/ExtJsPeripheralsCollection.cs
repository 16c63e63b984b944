/*
 * Generic envelope pairing a list of items with a Count that is set separately; Data starts empty
 * and Count is not derived from it.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsPeripheralsCollection<T>
    {
        public ExtJsPeripheralsCollection()
        {
            Data = new List<T>();
        }

        public List<T> Data { get; set; }
        public int Count { get; set; }
    }
}
