/*
 * Wraps one value with a success flag and its errors as a single string.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsContainer<T>
    {
        public ExtJsContainer() { }
        public bool Success { get; set; }

        public T Data { get; set; }

        public String ErrorList { get; set; }
    }
}
