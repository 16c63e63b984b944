/*
 * Page of items with a Count set separately; Items starts as an empty list.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsCollection<T>
    {
        public ExtJsCollection() {
            Items = new List<T>();
        }

        public List<T> Items { get; set; }
        public int Count { get; set; }
    }
}
