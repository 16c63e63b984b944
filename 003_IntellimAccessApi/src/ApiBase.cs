/*
 * Serves as the base for API clients that build request URLs from a shared config object, send
 * HTTP calls through the static Http helper, and turn response text into exceptions or
 * deserialized objects. The credential-based helpers register the caller's credentials in the
 * shared CredentialCache, read back the stored username, password, cookie container and token, and
 * pass them to a verb method. Each verb method wraps its Http call in a callback that
 * PerformRequest may run twice: once, then again after a form login when the response reads as a
 * server or sign-in failure or no cookies exist yet. Failures are found by matching substrings in
 * the response text, so a changed server message changes which exception is thrown.
 */
namespace IntellimAccess.Api
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using Contracts;
    using HttpServer.Exceptions;
    using Garbenia.EAC.WebSerializer;
    using log4net;
    using SsoHelper;
    using System.Security;
    using Garbenia.EAC.Utilities.Log;

    public class ApiBase 
    {
        protected IIntellimApiConfig APIConfig;
        protected ISsoClient SSOClient;
        protected ILog Log;
        protected WebSerializer Serializer;
        /// <summary>
        /// The internal constructor passes null here, so an instance built that way can only use
        /// the methods that take user, password and cookies directly.
        /// </summary>
        protected readonly CredentialCache CredentialCache;


        protected ApiBase(CredentialCache credentialCache, IIntellimApiConfig apiConfig)
        {
            CredentialCache = credentialCache;
            APIConfig = apiConfig;
            Log = LogManager.GetLogger(this.GetType());
            Serializer = new WebSerializer();
            // The SSO client reads its settings from the same config object, so UseSso and the
            // token source stay consistent.
            SSOClient = new SsoClient{ SsoConfig = APIConfig.SsoConfig };
        }
        internal ApiBase(IIntellimApiConfig apiConfig)
            : this( null, apiConfig)
        {
        }

        /// <summary>
        /// These accessors read and write straight through to APIConfig, so setting one changes the
        /// shared config for every user of that object.
        /// </summary>
        private string Hostname
        {
            get
            {
                return APIConfig.Hostname;
            }
            set
            {
                APIConfig.Hostname = value;
            }
        }

        private string WebRoot
        {
            get
            {
                return APIConfig.WebRoot;
            }
            set
            {
                APIConfig.WebRoot = value;
            }
        }

        private string Port
        {
            get
            {
                return APIConfig.Port;
            }
            set
            {
                APIConfig.Port = value;
            }
        }

        private bool UseSSL
        {
            get
            {
                return APIConfig.UseSSL;
            }
            set
            {
                APIConfig.UseSSL = value;
            }
        }

        private bool UseSSO
        {
            get
            {
                return APIConfig.SsoConfig.UseSso;
            }
        }

        private string HttpType
        {
            get
            {
                return UseSSL ? "https" : "http";
            }
        }

        private string LoginURI
        {
            get
            {
                return UriBase + "/login/login.ashx";
            }
        }

        protected string UriBase
        {
            get
            {
                return HttpType + "://" + Hostname + ":" + Port + "/" + WebRoot;
            }
        }

        /// <summary>
        /// Reads the ExtJs envelope as a container holding a collection. If the serializer returns
        /// null, or a container with no Data or Items, the list comes back empty.
        /// </summary>
        protected List<T> DeserializeExtjs<T>(string json)
        {
            var items = new List<T>();

            var extJsItem = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<T>>>(json, SerializeFormat.Json, true);
            if (extJsItem?.Data?.Items != null)
            {
                items.AddRange(extJsItem.Data.Items);
            }
            
            return items;
        }

        protected T Deserialize<T>(string json) where T : class
        {
            return Serializer.Deserialize<T>(json, SerializeFormat.Json, true);
        }

        /// <summary>
        /// The callback gets the cookie container and token as arguments, so a repeat after login
        /// sends the cookies the login just stored.
        /// </summary>
        internal delegate string RequestCallback(CookieContainer cookies, string accessToken);

        /// <summary>
        /// Returns the response text of the final attempt, or throws through ExceptIfError or
        /// ServerError. The cookie container is changed in place by login and by expiring cookies.
        /// </summary>
        internal string PerformRequest(string uri, string user, string pass, CookieContainer cookies, string token, RequestCallback requestCallback)
        {
            var result = string.Empty;

            if (UseSSO)
            {
                // A token passed in is used as is; one is requested only when it is null, and only
                // under SSO.
                token = token ?? RequestToken(user, pass);
            }

            // Without SSO and with an empty cookie container there is no session yet, so the first
            // call is skipped; result stays empty and RetryNeeded logs in because the cookie count
            // is zero.
            if (cookies.Count > 0 || UseSSO)
            {
                result = requestCallback(cookies, token);
            }
            
            // if exception OR not authenticated OR empty cookies, login.
            if (RetryNeeded(uri, ref result, user, pass, cookies))
            {
                // Under SSO, RetryNeeded always returns false, so an SSO request is attempted
                // exactly once.
                result = requestCallback(cookies, token);
            }
            
            // Only the last result is checked; a failure fixed by the repeat after login throws
            // nothing.
            ExceptIfError(result, user);

            return result;
        }

        internal string Get(string uri, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpGet(uri, container, token));
        }

        internal string Post(string uri, string arguments, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpPost(uri, arguments, container, token));
        }

        internal string PostJSON(string uri, string arguments, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpPostJSON(uri, arguments, container, token));
        }

        internal byte[] PostReturnBytes(string uri, string arguments, string user, string pass, CookieContainer cookies,
            string accessToken)
        {
            // The callback's out argument replaces this array. The callback runs at least once on
            // every path, and a second run overwrites the first array.
            var resultBytes = new byte[1];
            PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpPostReturnBytes(uri, arguments, container, out resultBytes, token));
            return resultBytes;

        }

        internal string Put(string uri, string arguments, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpPut(uri, arguments, container, token));
        }

        internal string Delete(string uri, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.HttpDelete(uri, container, token));
        }

        internal string PostFile(string uri, string file, string personId, bool keepAspect, string user, string pass, CookieContainer cookies, string accessToken)
        {
            return PerformRequest(uri, user, pass, cookies, accessToken, (container, token) => Http.PostFileToRemoteUrl(uri, file, personId, keepAspect, container, token));
        }

        /// <summary>
        /// SetCredentials can rewrite creds.Username to the SSO token, so the indexer lookup below
        /// uses the key that was just stored.
        /// </summary>
        protected string GetUri(IntellimAccessCredentials creds, string uri)
        {
            SetCredentials(creds);
            var credential = CredentialCache[creds];
            return Get(uri, credential.Username, credential.Password, credential.Cookies, credential.Token);
        }

        protected string PostUri(IntellimAccessCredentials creds, string uri, string arguments = "")
        {
            SetCredentials(creds);
            var credential = CredentialCache[creds];
            return Post(uri, arguments, credential.Username, credential.Password, credential.Cookies, credential.Token);
        }

        protected string PostJson(IntellimAccessCredentials creds, string uri, string arguments = "")
        {
            SetCredentials(creds);
            var credential = CredentialCache[creds];
            return PostJSON(uri, arguments, credential.Username, credential.Password, credential.Cookies, credential.Token);
        }

        /// <summary>
        /// Skips token, login, repeat and error checks; the raw response is returned.
        /// </summary>
        internal string PostWithoutLogin(string uri, string arguments, CookieContainer cookies)
        {
            return Http.HttpPost(uri, arguments, cookies, null);
        }

        /// <summary>
        /// Returns true only without SSO, after expiring old cookies and posting the login form.
        /// The login response goes into result, but PerformRequest overwrites it with the repeated
        /// request, so a failed login shows up only through that request.
        /// </summary>
        private bool RetryNeeded(string uri, ref string result, string user, string pass, CookieContainer cookies)
        {
            var retry = false;
            // ServerError throws NotFoundException on a 404-style response, which ends the request
            // here without a login attempt.
            var serverError = ServerError(result);

            if (serverError)
                Log.ErrorFormat("Error connecting to {0}: {1}", uri, result);

            // try to login if result was an server error or auth problem or cookies is empty
            if (serverError || AuthenticationError(result) || cookies.Count == 0)
            {
                if (!UseSSO)
                {
                    retry = true;

                    // Expiring cookies for both the request URI and the login URI stops the old
                    // session cookies from being sent with the login post.
                    foreach (Cookie cookie in cookies.GetCookies(new Uri(uri)))
                    {
                        cookie.Expired = true;
                    }

                    foreach (Cookie cookie in cookies.GetCookies(new Uri(LoginURI)))
                    {
                        cookie.Expired = true;
                    }

                    // These reassign local copies only; the caller's values stay unencoded.
                    user = System.Web.HttpUtility.UrlEncode(user);
                    pass = System.Web.HttpUtility.UrlEncode(pass);
                    Log.DebugFormat("Authenticating to {0}...", LoginURI);
                    result = Http.HttpPost(LoginURI, "username=" + user + "&password=" + pass + "&ReturnUrl=%2fintellim%2fdefault.aspx", cookies, null);
                }
            }

            return retry;
        }

        private string RequestToken(string user, string pass)
        {
            return SSOClient.GetToken(user, pass);
        }

        private void ExceptIfError(string result, string user)
        {
            // A null or empty response is treated as success.
            if (string.IsNullOrEmpty(result)) return;

            if (AuthenticationError(result))
            {
                // The exception message carries the HTML-encoded name. The log adds the raw name
                // in quotes only when encoding changed it, so "a<b" logs as "a&lt;b" followed by
                // "\"a<b\"".
                var encodedUsername = System.Web.HttpUtility.HtmlEncode(user);

                var message = "Access denied for user " + encodedUsername;

                Log.Warn(message + (string.Equals(encodedUsername, user, StringComparison.OrdinalIgnoreCase) ? "" : " \"" + user + "\""));
                throw new UnauthorizedException(message);
            }

            if (ServerError(result))
            {
                var encoded = System.Web.HttpUtility.HtmlEncode(result);

                var message = "Server error " + encoded + ".";

                Log.Warn(message + (string.Equals(encoded, result, StringComparison.OrdinalIgnoreCase) ? "" : " \"" + result + "\""));

                // This match is case-sensitive, unlike the lowercased checks, and turns a server
                // error that reports denied access into UnauthorizedException.
                if (result.Contains("Access is denied"))
                {
                    throw new UnauthorizedException("Access is denied");
                }
                
                throw new InternalServerException(message);      
            }
        }

        /// <summary>
        /// Matching is case-insensitive because the text is lowercased first. Any substring hit
        /// counts, even inside a normal payload.
        /// </summary>
        private bool ServerError(string result)
        {
            if (NotFoundError(result))
                throw new NotFoundException("");

            var shortResult = result.ToLower();
            // Sometimes the server will reset a socket, this can lead to this exception.
            if (shortResult.Contains("underlying connection"))
                return true;

            if (shortResult.Contains("forcibly closed"))
                return true;

            //webexception .NET frameworks
            if (shortResult.Contains("remote server returned"))
                return true;

            return false;
        }

        /// <summary>
        /// Recognises a login page or sign-in form returned in place of data; each rule needs all
        /// of its words present.
        /// </summary>
        private bool AuthenticationError(string result)
        {
            var shortResult = result.ToLower();
            if (shortResult.Contains("<html>") && shortResult.Contains("login"))
                return true;

            if (shortResult.Contains("authentication") && shortResult.Contains("username") &&
                shortResult.Contains("password"))
                return true;

            if (shortResult.Contains("sso") && shortResult.Contains("model.currentuser") && shortResult.Contains("username") &&
                shortResult.Contains("password"))
                return true;

            if (shortResult.Contains("sso") && shortResult.Contains("model.loginwithdifferentaccounturl"))
                return true;

            return false;
        }

        private bool NotFoundError(string result)
        {
            var shortResult = result.ToLower();
            // Example: "The remote server returned an error: (404) Not Found." matches and throws
            // NotFoundException before the "remote server returned" rule in ServerError is
            // reached.
            return shortResult.Contains("404") && shortResult.Contains("not found");
        }

        protected void SetCredentials(IntellimAccessCredentials intellimAccessCredentials)
        {
            // AddOrUpdate also writes the stored username, password and token back into the passed
            // object.
            CredentialCache.AddOrUpdate(intellimAccessCredentials, APIConfig.SsoConfig.UseSso);
        }

        /// <summary>
        /// Values are URL-encoded, so "R&amp;D" is sent as "R%26D". A blank value is dropped unless
        /// addBlank is set, in which case it becomes "name=". Example: "a=1", then name "b" with
        /// value "2", gives "a=1&amp;b=2".
        /// </summary>
        protected void AddArgument(ref string argument, string name, string value, bool addBlank = false)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (!addBlank) return;
                argument += argument.Length > 0 ? "&" : "";
                argument += name + "=";
                return;
            }

            argument += argument.Length > 0 ? "&" : "";
            argument += name + "=" + System.Web.HttpUtility.UrlEncode(value);
        }

        /// <summary>
        /// A null value with addBlank set gives "name="; without addBlank nothing is added.
        /// </summary>
        protected void AddArgument(ref string argument, string name, int? value, bool addBlank = false)
        {
            if (value != null)
            {
                AddArgument(ref argument, name, value.ToString(), addBlank);
                return;
            }
            if (addBlank)
                AddArgument(ref argument, name, string.Empty, addBlank);
        }

        protected void AddArgument(ref string argument, string name, int value, bool addBlank = false)
        {
            AddArgument(ref argument, name, value.ToString(), addBlank);
        }

        /// <summary>
        /// bool.ToString writes "True" or "False", capitalised.
        /// </summary>
        protected void AddArgument(ref string argument, string name, bool? value, bool addBlank = false)
        {
            if (value != null)
            {
                AddArgument(ref argument, name, value.ToString(), addBlank);
                return;
            }
            if (addBlank)
                AddArgument(ref argument, name, string.Empty, addBlank);
        }

        protected void AddArgument(ref string argument, string name, bool value, bool addBlank = false)
        {
            AddArgument(ref argument, name, value.ToString(), addBlank);
        }

        /// <summary>
        /// DateTime.MinValue stands for no value. The value is written in the invariant culture's
        /// format, whatever the current culture.
        /// </summary>
        protected void AddArgument(ref string argument, string name, DateTime value, bool addBlank = false)
        {
            if (value > DateTime.MinValue)
            {
                AddArgument(ref argument, name, value.ToString(System.Globalization.CultureInfo.InvariantCulture), addBlank);
                return;
            }
            if (addBlank)
                AddArgument(ref argument, name, string.Empty, addBlank);
        }

        /// <summary>
        /// Each item repeats the name, so ["x","y"] under "ids" gives "ids=x&amp;ids=y". Blank
        /// items are dropped unless addBlank is set, and an empty or null list without addBlank
        /// adds nothing.
        /// </summary>
        protected void AddArgument(ref string argument, string name, List<string> valueList, bool addBlank = false)
        {
            if ((valueList == null || valueList.Count == 0) && addBlank)
            {
                AddArgument(ref argument, name, string.Empty, addBlank);
                return;
            }

            if (valueList == null) return;

            foreach (var value in valueList)
            {
                AddArgument(ref argument, name, value, addBlank);
            }
        }

        /// <summary>
        /// Items go through the int overload, so no item is ever dropped as blank.
        /// </summary>
        protected void AddArgument(ref string argument, string name, List<int> valueList, bool addBlank = false)
        {
            if ((valueList == null || valueList.Count == 0) && addBlank)
            {
                AddArgument(ref argument, name, string.Empty, addBlank);
                return;
            }

            if (valueList == null) return;

            foreach (var value in valueList)
            {
                AddArgument(ref argument, name, value, addBlank);
            }
        }

        /// <summary>
        /// Frame 1 is the caller of LogTiming, so the timing is logged under the calling method's
        /// name.
        /// </summary>
        protected void LogTiming(DateTime startTime)
        {
            if (Log.IsTimingEnabled())
                Log.Timing(new StackTrace().GetFrame(1).GetMethod().Name, startTime);
        }
    }
}
