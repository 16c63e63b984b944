/*
 * Keeps one Credential (username, password, token, cookie container and last access time) per key
 * in a dictionary guarded by one lock, so the cookies from a login are reused by later calls with
 * the same credentials. AddOrUpdate picks the key, replaces an entry whose password or token
 * changed, refreshes the access time of a matching one, and writes the stored values back into the
 * caller's credentials object. At most once per prune interval it queues a background Prune that
 * drops entries not accessed within that interval.
 */
using System;
using System.Collections.Generic;
using System.Net;
using IntellimAccess.Api.Contracts;
using Garbenia.EAC.Utilities.Configuration;
using log4net;
using System.Threading;

namespace IntellimAccess.Api
{
	public class Credential
	{
		/// <summary>
		/// Readonly, so the container stays with the entry for its whole life and collects session
		/// cookies across requests.
		/// </summary>
		public readonly CookieContainer Cookies = new CookieContainer();
		internal static readonly string NoToken = null;

		public string Username { get; set; }
		public string Password { get; set; }
		public string Token { get; set; }
		internal DateTime LastAccess { get; set; }

		internal Credential(string username, string password) :
			this(username, password, NoToken)
		{
		}

		internal Credential(string username, string password, string token)
		{
			Username = username;
			Password = password;
			Token = token;
			LastAccess = DateTime.Now;
		}

		internal void UpdateLastAccess()
		{
			LastAccess = DateTime.Now;
		}
	}

	/// <summary>
	/// Cache of sign-in state keyed by username, or by token when SSO is used. Reads and writes
	/// take the lock.
	/// </summary>
	public class CredentialCache
	{
		private readonly object CredentialsLock = new object();
		private DateTime NextPrune = DateTime.MinValue;
		private readonly Dictionary<string, Credential> Credentials = new Dictionary<string, Credential>();
		private static readonly ILog Logger = LogManager.GetLogger(typeof(CredentialCache));
        private static readonly string TokenPassword = string.Empty;

		public CredentialCache()
		{			
		}

		public void AddOrUpdate(IntellimAccessCredentials intellimAccessCredentials, bool useSSO)
		{
			string username;
			string password;
			string token;

			// Under SSO with a token, the token itself becomes the key and username, so the same
			// token always maps to the same entry.
			if (useSSO && ! string.IsNullOrEmpty(intellimAccessCredentials.Token))
			{
				username = intellimAccessCredentials.Token;
				password = TokenPassword;
				token = username;
			}
			else
			{
				username = intellimAccessCredentials.Username;
				password = intellimAccessCredentials.Password;
				token = Credential.NoToken;
			}

			// Under SSO without a token, the plain username is used, so an empty username throws
			// in both modes.
			if (string.IsNullOrEmpty(username))
				throw new System.MissingFieldException("UserName is missing from credentials.");

			// The lookup and the later add take the lock separately, so another thread can add or
			// remove the key in between.
			Credential cred = this[username];

			// If the credential exists but the password is different, then remove it.
			if (cred != null)
			{
				// A changed password or token discards the entry and its cookies, so the next
				// request logs in afresh.
				if (cred.Password != password || cred.Token != token)
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("Removing credential for username " + cred.Username +
							" as invalid");
					}
					Remove(cred);
					cred = null;
				}
			}

			if (cred == null)
			{
				cred = new Credential(username, password, token);
				lock (CredentialsLock)
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("Adding credential for username " + username);
					}
					// Two threads that both found no entry can race to this line; the first entry
					// added stays.
					if (!Credentials.ContainsKey(cred.Username))
						Credentials.Add(cred.Username, cred);
				}
			}
			else
			{
				cred.UpdateLastAccess();
			}

			// After this the caller's Username holds the cache key, which under SSO is the token;
			// ApiBase relies on this when it looks up by Username.
			intellimAccessCredentials.Username = cred.Username;
			intellimAccessCredentials.Password = cred.Password;
			intellimAccessCredentials.Token = cred.Token;

			var currentTime = DateTime.Now;
			// The outer check avoids the lock on most calls, and the inner check stops two threads
			// from both queueing a prune. NextPrune starts at MinValue, so the first call queues
			// one right away.
			if (NextPrune < currentTime)
			{
				lock (CredentialsLock)
				{
					if (NextPrune < currentTime)
					{
						NextPrune = DateTime.Now.AddSeconds(IntelliMConfigurationProperties.CredentialCachePruneIntervalInSeconds);
						ThreadPool.QueueUserWorkItem(state => Prune(currentTime));
					}
				}
			}
		}

		public Credential this[IntellimAccessCredentials intellimAccessCredentials]
		{
			get
			{
				return this[intellimAccessCredentials.Username];
			}
		}

		/// <summary>
		/// Returns null for an unknown key and does not refresh LastAccess.
		/// </summary>
		public Credential this[string key]
		{
			get
			{
				lock (CredentialsLock)
				{
					if (Credentials.ContainsKey(key))
					{
						return Credentials[key];
					}
					return null;
				}
			}
		}

		private void Remove(Credential credential)
		{
			lock (CredentialsLock)
			{
				// Only this entry: one added since under the same username stays.
				if (Credentials.TryGetValue(credential.Username, out Credential current) && current == credential)
					Credentials.Remove(credential.Username);
			}
		}

		private void Prune(DateTime now)
		{
			// Example: with a 600-second interval, an entry last used 700 seconds before now is
			// removed and one used 500 seconds before stays.
			var nowMinusIntervalInSeconds =
				now.AddSeconds(-1 * IntelliMConfigurationProperties.CredentialCachePruneIntervalInSeconds);

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Prune starting for " + now.ToString("G") + "...");
			}

			List<Credential> credentialsToCheck;
			lock (CredentialsLock)
			{
				// The values are copied under the lock so the checks run without it. Remove checks
				// identity again, so an entry replaced meanwhile is kept.
				credentialsToCheck = new List<Credential>(Credentials.Values);
			}

			int removed = 0;
			foreach (var credential in credentialsToCheck)
			{
				if (credential.LastAccess < nowMinusIntervalInSeconds)
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("Removing credential for username " + credential.Username +
							" for non-use");
					}

					Remove(credential);

					removed++;
				}
			}

			if (Logger.IsInfoEnabled)
			{
				Logger.Info("Prune removed " + removed + " credentials from cache");
			}
		}
	}
}
