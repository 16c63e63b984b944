/*
 * Describes one peripheral device: its identity, how to reach it by protocol, host, port or URL,
 * login details, and its input and output points as PrivilegeDeviceIOContract items.
 */
using System.Collections.Generic;

namespace IntellimAccess.Api.Contracts
{
    public class PeripheralsContract
    {
        public PeripheralsContract()
        {
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string DeviceSpecifier { get; set; }
        /// <summary>
        /// DeviceIO is not created by the constructor, so it is null until assigned.
        /// </summary>
        public List<PrivilegeDeviceIOContract> DeviceIO { get; set; }
        public string Protocol { get; set; }
        public string Hostname { get; set; }
        public int Port { get; set; }
        public string DeviceUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
