/*
 * Login result sent as JSON under lower-camel-case names: token, user id, role, error and
 * integrator flag.
 */
using Newtonsoft.Json;

namespace IntellimAccess.Api.Contracts
{
    public class TokenContract
    {
        /// <summary>
        /// Starts every string empty rather than null and the user id at 0, so a partly filled
        /// result still serializes empty values.
        /// </summary>
        public TokenContract()
        {
            Token = string.Empty;
            UserId = 0;
            Role = string.Empty;
            Error = string.Empty;
            IsIntegrator = false;
        }

        public TokenContract(string error) : this()
        {
            Error = error;
        }

        /// <summary>
        /// A null person gives the same empty result as the parameterless constructor, and Token is
        /// never set here.
        /// </summary>
        public TokenContract(PersonIdRole person) : this()
        {
            if (person == null)
                return;

            UserId = person.Id;
            Role = person.Role;
            IsIntegrator = person.IsIntegrator;
        }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("userId")]
        public int UserId { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("isIntegrator")]
        public bool IsIntegrator { get; set; }

    }
}
