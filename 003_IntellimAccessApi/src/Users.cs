/*
 * Wraps the people API: creating users, listing users overall or by customer, looking up the
 * caller's person id and role, and adding or removing credentials. Unlike the other wrappers, each
 * method calls SetCredentials and then reads the CredentialCache entry for the same creds. It
 * passes that entry's username, password, cookies and token straight to Get or Post. Query
 * arguments are appended after a "?", JSON bodies come from the serializer, and XML replies are
 * deserialized into contract types. All methods share the entry log, timing and log-and-rethrow
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using Garbenia.EAC.WebSerializer;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
 public class Users : ApiBase
 {
  public Users(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
  {
  }

  public string CreateUser(IntellimAccessCredentials creds, UserDetailItem user)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PeopleAPI/CreateUser";
    // The user is sent as a JSON body, not as form arguments.
    var payload = Serializer.Serialize(user, SerializeFormat.Json);
    SetCredentials(creds);

    Log.Debug($"CreateUser: '{uri}', '{payload}'");

    // This entry is read after SetCredentials(creds) runs above; the remaining methods in this
    // class keep the same order.
    var cred = CredentialCache[creds];
    var response = Post(uri, payload, cred.Username, cred.Password, cred.Cookies, cred.Token);
    LogTiming(start);
    return response;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public List<UserSummaryItem> GetUsersByCustomer(IntellimAccessCredentials creds, string customerId)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PeopleAPI/GetCustomerUsers";
    var arguments = string.Empty;
    AddArgument(ref arguments, "customerId", customerId);
    // Arguments go into the query string: the base path, then "?", then the customerId pair built
    // by AddArgument.
    uri = uri + "?" + arguments;
    SetCredentials(creds);

    Log.Debug($"GetUsersByCustomer: '{uri}'");

    var cred = CredentialCache[creds];
    var response = Get(uri, cred.Username, cred.Password, cred.Cookies, cred.Token);
    var users = Serializer.Deserialize<List<UserSummaryItem>>(response, SerializeFormat.Xml);
    LogTiming(start);
    return users;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public List<PersonSummaryItem> GetUsers(IntellimAccessCredentials creds, UsersQueryString userQuery)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PeopleAPI/List";
    var arguments = string.Empty;
    AddArgument(ref arguments, "start", userQuery.Start);
    AddArgument(ref arguments, "limit", userQuery.Limit);
    AddArgument(ref arguments, "dir", userQuery.Dir);
    // search is always passed as an empty value with the extra flag set, and subsearch is fixed at
    // "0". The only caller-supplied values are start, limit and dir.
    AddArgument(ref arguments, "search", "", true);
    AddArgument(ref arguments, "subsearch", "0");
    uri = uri + "?" + arguments;
    SetCredentials(creds);

    Log.Debug($"GetUsers: '{uri}'");

    var cred = CredentialCache[creds];
    var response = Get(uri, cred.Username, cred.Password, cred.Cookies, cred.Token);

    // The reply is an ExtJs container wrapping a collection, and only container.Data.Items is
    // returned. A reply without Data throws at the return and goes through the same
    // log-and-rethrow path.
    var container = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<PersonSummaryItem>>>(response, SerializeFormat.Xml);
    LogTiming(start);
    return container.Data.Items;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public PersonIdRole GetPersonIdRole(IntellimAccessCredentials creds)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/PeopleAPI/GetPersonIdAndRole";
    Log.Debug($"GetPersonRoleId: '{uri}', '{creds.Username}'");

    SetCredentials(creds);

    var cred = CredentialCache[creds];
    var response = Get(uri, cred.Username, cred.Password, cred.Cookies, cred.Token);
    // Timing is logged before deserializing, so it excludes parsing time. If parsing then fails,
    // the catch logs the timing a second time.
    LogTiming(start);

    return Serializer.Deserialize<PersonIdRole>(response, SerializeFormat.Xml);
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string AddCredential(IntellimAccessCredentials creds, CredentialInfo info)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    var uri = UriBase + "/API/AnonymousAPI/AddOrUpdateCredential";
    SetCredentials(creds);
    // The credential info is posted as a JSON body; the raw response text is returned unparsed.
    var payload = Serializer.Serialize(info, SerializeFormat.Json);
    Log.Debug($"PostUsersSubscribe: '{uri}', '{payload}'");

    var cred = CredentialCache[creds];
    var response = Post(uri, payload, cred.Username, cred.Password, cred.Cookies, cred.Token);
    LogTiming(start);
    return response;
   }
   catch (Exception ex)
   {
    Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
    LogTiming(start);
    throw;
   }
  }

  public string DeleteCredential(IntellimAccessCredentials creds, CredentialInfo info)
  {
   Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
   var start = DateTime.UtcNow;
   try
   {
    // Sends the same JSON payload shape as AddCredential, posted to the removal endpoint instead.
    var uri = UriBase + "/API/AnonymousAPI/RemoveCredential";
    SetCredentials(creds);
    var payload = Serializer.Serialize(info, SerializeFormat.Json);
    Log.Debug($"DeleteUsersSubscribe: '{uri}', '{payload}'");

    var cred = CredentialCache[creds];
    var response = Post(uri, payload, cred.Username, cred.Password, cred.Cookies, cred.Token);
    LogTiming(start);
    return response;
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
