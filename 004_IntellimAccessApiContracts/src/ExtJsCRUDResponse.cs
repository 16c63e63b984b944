/*
 * Result of a create, update or delete call, with a success flag, record id, logout flag and error
 * messages.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsCRUDResponse
    {
        public ExtJsCRUDResponse() { }
        public bool Success { get; set; }
        public int RecordId { get; set; }
        public bool Logout { get; set; }
        public List<string> Errors { get; set; }
    }
}
