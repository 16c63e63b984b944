/*
 * Login details given either as a username and password or as a token alone.
 */
using System.Diagnostics.CodeAnalysis;

namespace IntellimAccess.Api.Contracts
{
    public class IntellimAccessCredentials
    {
        public IntellimAccessCredentials(string username, string password)
            :this(username, password, null)
        { }

        /// <summary>
        /// Token-only construction also stores the token as Username and sets Password to an empty
        /// string, so the token fills both Username and Token.
        /// </summary>
        public IntellimAccessCredentials(string token)
            : this(token, string.Empty, token) { }

        private IntellimAccessCredentials(string username, string password, string token)
        {
            Username = username;
            Password = password;
            Token = token;
        }

        [SuppressMessage("ReSharper", "UnusedMember.Local")]
        private IntellimAccessCredentials() { }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
    }
}
