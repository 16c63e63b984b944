using System.ComponentModel.DataAnnotations;

namespace Garbenia.EAC.MobileCredential
{
    public class MobileCustomCredential
    {
        /// <summary>
        /// Every credential contract starts as type Mobile, so callers may leave CredentialType
        /// out.
        /// </summary>
        public MobileCustomCredential()
        {
            CredentialType = "Mobile";
        }

        public string DeviceId { get; set; }
        public string Credential { get; set; }
        /// <servicedoc
        /// [Required, Default: Mobile]
        /// >
        /// Indicates data type of credential, must be Mobile
        /// </servicedoc>
        public string CredentialType { get; set; }
    }
}
