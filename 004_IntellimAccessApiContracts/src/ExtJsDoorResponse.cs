/*
 * Wraps one value with a success flag and an id-and-message error list, which is null until set.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsDoorResponse<T>
    {
        public ExtJsDoorResponse()
        {
        }
        public bool Success { get; set; }
        public T Data { get; set; }
        public List<ExtJsError> Errors { get; set; }
    }
}
