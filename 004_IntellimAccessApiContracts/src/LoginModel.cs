/*
 * Plain data holders for identity, credentials, version replies and camera lookups. PersonIdRole
 * and CredentialInfo fill every member with zero, false or empty text, so a fresh instance carries
 * no nulls, and CamerasRequest starts with empty id lists. MCVersionResponse extends
 * VersionResponse and reuses IACapabilities for its capability flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IntellimAccess.Api.Contracts
{
    public class PersonIdRole
    {
        public int Id { get; set; }
        public string Role { get; set; }
        public bool IsIntegrator { get; set; }

        public PersonIdRole()
        {
            Id = 0;
            Role = string.Empty;
            IsIntegrator = false;
        }
    }

    public class CredentialInfo
    {
        public string DeviceId { get; set; }
        public string DeviceToken { get; set; }
        public string CredentialKey { get; set; }
        public string ApplicationId { get; set; }
        public string PersonId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public CredentialInfo()
        {
            DeviceId = string.Empty;
            DeviceToken = string.Empty;
            CredentialKey = string.Empty;
            ApplicationId = string.Empty;
            PersonId = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
        }
    }

    public class VersionResponse
    {
        /// <summary>
        /// Version is a public field, not a property; Json.NET serializes public fields as well.
        /// </summary>
        public string Version;
    }

    /// <summary>
    /// Adds the IA version, capability flags and system id on top of the inherited Version;
    /// IaCapabilities is null until assigned.
    /// </summary>
    public class MCVersionResponse : VersionResponse
    {
        public string IaVersion;
        public IACapabilities IaCapabilities;
        public string IaSystemId; 
    }

    public class CamerasRequest
    {
        public CamerasRequest()
        {
            ApplianceIds = new List<int>();
            CameraIds = new List<int>();
        }
        public List<int> ApplianceIds { get; set; }
        public List<int> CameraIds { get; set; }
        /// <summary>
        /// DoorId is a plain int, so a request that leaves it out binds as 0.
        /// </summary>
        public int DoorId { get; set; }
    }
}
