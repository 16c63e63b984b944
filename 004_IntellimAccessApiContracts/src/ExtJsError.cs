/*
 * One error, given as a string id paired with a message.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsError
    {
        public ExtJsError() { }
        public String Id { get; set; }
        public String Msg { get; set; }
    }
}
