using System.Net;
using System.Collections.Generic;
namespace IntellimAccess.Api
{
	public class Credentials
	{
		/// <summary>
		/// Each instance gets its own cookie container, so session cookies from one user never mix
		/// with another's.
		/// </summary>
		public Credentials(string user, string pass, string token = null)
		{
			this.Username = user;
			this.Password = pass;
			this.Token = token;
			// per user CookieContainer
			this.Cookies = new System.Net.CookieContainer();
		}

		public string Username { get; set; }
		public string Password { get; set; }
		public string Token { get; set; }

		/// <summary>
		/// Cookies are unique per user connection
		/// </summary>
		public CookieContainer Cookies;
	}

	/// <summary>
	/// Maps a caller-chosen key to login details; Dictionary rejects a duplicate key on Add and
	/// throws on a null key.
	/// </summary>
	public class CredentialsHolder
	{
		public CredentialsHolder()
		{
			this.Credentials = new System.Collections.Generic.Dictionary<string, Credentials>();
		}

		/// <summary>
		/// Cred key
		/// Cred data - Credentials object
		/// </summary>
		public Dictionary<string, Credentials> Credentials;
	}

}
