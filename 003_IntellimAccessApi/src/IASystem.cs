/*
 * Fetches the site id with a GET through the base class and returns it as an unparsed string.
 * Unlike the other wrappers, this class sets its own logger and serializer, and it records no
 * timing.
 */
using Garbenia.EAC.Utilities.Log;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class IASystem : ApiBase
 {
  public IASystem(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
   Log = log4net.LogManager.GetLogger(GetType());
   Serializer = new Garbenia.EAC.WebSerializer.WebSerializer();
  }

  public string GetSiteid(IntellimAccessCredentials creds)
  {
   var uri = UriBase + "/systemsettings/getsiteid.ashx";
   Log.DebugFormat("GetSiteid: '{0}'", uri);

   return GetUri(creds, uri);
  }
 }
}
