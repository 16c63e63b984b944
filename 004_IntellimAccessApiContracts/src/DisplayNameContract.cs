/*
 * Id and name pair from IdNameContract, plus a separate display name.
 */
using System.ComponentModel;

namespace IntellimAccess.Api.Contracts
{
    public class DisplayNameContract : IdNameContract
    {
        public string DisplayName { get; set; }
    }
}
