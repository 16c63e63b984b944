/*
 * Outcome of a person or group call: success, wrap and logout flags, and an error list that stays
 * null until assigned.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class ExtJsPersonGroupResponse
    {
        public ExtJsPersonGroupResponse()
        {
        }
        public bool Success { get; set; }
        public bool Wrap { get; set; }
        public bool Logout { get; set; }
        public List<ExtJsError> Errors { get; set; }
    }
}
