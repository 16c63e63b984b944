/*
 * Requests the list of privilege devices from the server and returns the raw response text. It
 * follows the same pattern as the other API wrappers: an entry log, timing, and log-and-rethrow.
 */
using System;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class Peripherals : ApiBase
 {
  public Peripherals(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
  }

  public string GetPeripherals(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PrivilegesAPI/GetAllPrivilegeDevices";
    Log.Debug($"GetPeripherals: '{uri}'");
    // A POST with an empty argument string. The body is not parsed here, so callers get the
    // server's text unchanged.
    var result = PostUri(creds, uri, string.Empty);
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
 }
}
