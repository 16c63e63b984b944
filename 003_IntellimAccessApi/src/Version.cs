/*
 * Fetches the product version with a GET and deserializes the XML reply into a success/data/errors
 * envelope. It returns only the data string and uses the shared log, timing and rethrow pattern.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class Version : ApiBase
 {
  public Version(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
  }

  public string GetVersion(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/SystemSettingsAPI/GetProductVersion";
    Log.Debug($"GetVersion: '{uri}'");
    var result = GetUri(creds, uri);
    // Deserialization runs inside the try, so a parse failure is logged and timed before it is
    // rethrown.
    var version = Serializer.Deserialize<SuccessDataErrorsModel>(result, SerializeFormat.Xml);
    LogTiming(start);
    return version.data;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }
 }

 /// <summary>
 /// Public lowercase fields filled by the XML deserializer. GetVersion reads only data, so success
 /// and errorList are not checked.
 /// </summary>
 public class SuccessDataErrorsModel
 {
  public string success;
  public string data;
  public List<string> errorList;
 }
}
