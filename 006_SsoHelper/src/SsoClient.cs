using log4net;
using IdentityModel;
using IdentityModel.Client;
using System.IdentityModel.Tokens;
using System.Security.Claims;

namespace SsoHelper
{
  public class SsoClient : ISsoClient
  {
    private static readonly ILog _log = LogManager.GetLogger(typeof(SsoClient));

    private SsoApiConfiguration _ssoConfig;
    public SsoApiConfiguration SsoConfig
    {
      get
      {
        // Lazily creates empty settings, so SsoConfig is never null but its values may be.
        if (_ssoConfig == null)
        {
          _ssoConfig = new SsoApiConfiguration();
        }
        return _ssoConfig;
      }
      set
      {
        _ssoConfig = value;
      }
    }

    public string GetToken(string username, string password)
    {
      string accessToken = string.Empty;
      using var httpClient = new System.Net.Http.HttpClient();
      TokenClient tokenClient = new TokenClient(httpClient, new TokenClientOptions { Address = SsoConfig.SsoTokenUri, ClientId = SsoConfig.SsoClientId, ClientSecret = SsoConfig.SsoSecret });
      // Blocks on the async call with .Result. A refusal (wrong password or secret) or an
      // unreachable server comes back as an error response with no access token, not an exception.
      var tokenResponse = tokenClient.RequestPasswordTokenAsync(username, password,
        "api_access"
      ).Result;

      // Null response or empty token both mean failure; the caller then gets an empty string,
      // never null.
      if (string.IsNullOrEmpty(tokenResponse?.AccessToken))
      {
        _log.WarnFormat("GetToken could not get token for {0} [client id: {1}, token url: {2}]", username, SsoConfig.SsoClientId, SsoConfig.SsoTokenUri);
      }
      else
      {
        accessToken = tokenResponse.AccessToken;
      }

      return accessToken;
    }
  }
}
