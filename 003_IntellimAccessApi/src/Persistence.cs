/*
 * Reads and writes plugin storage values, and fetches the refresh-rate and system-information
 * settings. The storage calls POST form-style arguments built by AddArgument and return the raw
 * response. The two settings calls use GET and deserialize the XML reply into models. Every method
 * logs its name and measures elapsed time from a UTC start stamp; on failure it logs the error and
 * the timing, then rethrows with `throw;` so the stack stays intact.
 */
using System;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class Persistence : ApiBase
 {
  public Persistence(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
  }

  public string GetPersistentData(IntellimAccessCredentials creds, PersistenceFormData data)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PrivilegesAPI/GetPluginStorage";

    var arguments = string.Empty;
    // Only data.PluginType is sent, under the argument name "key"; data.Key and data.Value are not
    // used by this request.
    AddArgument(ref arguments, "key", data.PluginType);
    Log.Debug($"GetPersistentData: '{uri}', '{arguments}'");
    var result = PostUri(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string SetPersistentData(IntellimAccessCredentials creds, PersistenceFormData data)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PrivilegesAPI/SetPluginStorage";

    var arguments = string.Empty;
    // Three arguments go out in this order: plugintype, key, value, each taken from the form data.
    AddArgument(ref arguments, "plugintype", data.PluginType);
    AddArgument(ref arguments, "key", data.Key);
    AddArgument(ref arguments, "value", data.Value);
    Log.Debug($"SetPersistentData: '{uri}', '{arguments}'");
    var result = PostUri(creds, uri, arguments);
    LogTiming(start);
    return result;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public RefreshRatesModel GetRefreshRates(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/SystemSettingsAPI/GetRefreshRates";
    Log.Debug($"GetRefreshRates: '{uri}'");
    var result = GetUri(creds, uri);
    // Deserialization runs inside the try, so a malformed body is logged and timed the same way as
    // a transport failure before it is rethrown.
    var data = Serializer.Deserialize<RefreshRatesModel>(result, SerializeFormat.Xml);
    LogTiming(start);
    return data;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public SystemInformationModel GetSystemInformation(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/SystemSettingsAPI/GetSystemInformation";
    Log.Debug($"GetSystemInformation: '{uri}'");
    var result = GetUri(creds, uri);
    // The same GET-then-deserialize shape as GetRefreshRates, targeting the system information
    // model instead.
    var data = Serializer.Deserialize<SystemInformationModel>(result, SerializeFormat.Xml);
    LogTiming(start);
    return data;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }
 }
}
