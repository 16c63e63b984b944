/*
 * Manages people groups through the PeopleGroupAPI: create, list, update, delete, fetch details,
 * and list the people in or not in a group. Create and update serialize the whole GroupModel and
 * send it as JSON with PostJSON. The other calls build named arguments with AddArgument and send
 * them with Post. Each request calls SetCredentials, then reads the username, password, cookies
 * and token from CredentialCache for the same creds. UpdateGroup can call GetGroupDetails, which
 * parses GetGroupDetailsString, to find a missing id by name. The two member listings recurse page
 * by page until the reported total is reached.
 */
using System;
using System.Reflection;
using Garbenia.EAC.Utilities;
using IntellimAccess.Api.Contracts;
using IntellimAccess.Api.Contracts.Mirror;
using Garbenia.EAC.Utilities.Log;
using System.Collections.Generic;

namespace IntellimAccess.Api
{
    public class Groups : ApiBase
    {
        public Groups(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        public string CreateGroup(IntellimAccessCredentials creds, GroupModel group)
        {
            // A missing name is answered without any request or log entry. The method returns a
            // serialized ActionSubmitReturn with success false instead of throwing, so callers
            // must inspect the returned string.
            if( string.IsNullOrEmpty(group.Name) )
            {
                var ret = new ActionSubmitReturn { success = false, errorMsg = "Name is required for group creation" };

                return Serializer.Serialize(ret);
            }

            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleGroupAPI/Create";
                // The whole model is serialized as the request body, so every property of
                // GroupModel goes to the server, not just the name.
                var args = Serializer.Serialize(group);

                SetCredentials(creds);

                Log.Debug("CreateGroup: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = PostJSON(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                    LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string GetGroupNames(IntellimAccessCredentials creds, GroupQueryString request)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                SetCredentials(creds);
                var uri = UriBase + "/API/PeopleGroupAPI/List";

                var args = string.Empty;
                // start and limit are taken from the request unchanged. This method returns one
                // page and does not loop.
                AddArgument(ref args, "start", request.Start, false);
                AddArgument(ref args, "limit", request.Limit, false);

                Log.Debug("GetGroupNames: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = Post(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                    LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string UpdateGroup(IntellimAccessCredentials creds, GroupModel group)
        {
            if( string.IsNullOrEmpty(group.Name) )
            {
                var ret = new ActionSubmitReturn { success = false, errorMsg = "Name is required for group update" };

                return Serializer.Serialize(ret);
            }

            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                // A null or non-positive Id is resolved first. Name is known to be non-empty here,
                // and GetGroupDetailsString uses name whenever Id is not above 0, so the lookup is
                // by name. If the lookup yields null, reading its Id throws into the catch below.
                if( (group.Id ?? 0) <= 0 )
                {
                    var existingGroup = GetGroupDetails(creds, group);

                    // The caller's group object is changed: its Id is overwritten with the found
                    // one before serialization.
                    group.Id = existingGroup.Id;
                }

                var uri = UriBase + "/API/PeopleGroupAPI/Update";
                var args = Serializer.Serialize(group);

                SetCredentials(creds);

                Log.Debug("UpdateGroup: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = PostJSON(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                    LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }
        public string DeleteGroup(IntellimAccessCredentials creds, GroupModel group)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleGroupAPI/DeleteGroup";
                string args = string.Empty;
                // Name, id and externalId are all sent together; this method does not pick one the
                // way GetGroupDetailsString does.
                AddArgument(ref args, "name", group.Name, false);
                AddArgument(ref args, "id", group.Id, false);
                AddArgument(ref args, "externalId", group.ExternalId, false);

                SetCredentials(creds);

                Log.Debug("DeleteGroup: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = Post(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                    LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string GetGroupDetailsString(IntellimAccessCredentials creds, GroupModel group)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/PeopleGroupAPI/GetDetails";
                var args = string.Empty;
                // Id wins when it is above 0; a null Id compares false. A non-empty name comes
                // next. Only when both are missing does the call switch to the
                // GetDetailsByExternalId endpoint. Example: Id null and Name "Staff" posts only
                // the name argument to GetDetails.
                if (group.Id > 0)
                {
                    AddArgument(ref args, "id", group.Id, false);
                }
                else if (!string.IsNullOrEmpty(group.Name))
                {
                    AddArgument(ref args, "name", group.Name, false);
                }
                else
                {
                    uri = UriBase + "/API/PeopleGroupAPI/GetDetailsByExternalId";
                    AddArgument(ref args, "externalId", group.ExternalId, false);
                }
                SetCredentials(creds);

                Log.Debug("GetGroupDetailsString: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = Post(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                LogTiming(startTime);

                return response;
            }
            catch (Exception error)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public GroupModel GetGroupDetails(IntellimAccessCredentials creds, GroupModel group)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            // This call sits outside the try, so request failures from GetGroupDetailsString reach
            // the caller. Only a response that fails to parse is logged here and turned into a
            // null return.
            var groupsString = GetGroupDetailsString(creds, group);
            try
            {
                Log.Debug("GetGroupDetailsString result: '" + groupsString + "'");
                // The response is read as a container whose Data is a single GroupModel.
                var groups = Serializer.Deserialize<ExtJsContainer<GroupModel>>(groupsString);
                LogTiming(startTime);
                return groups.Data;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            LogTiming(startTime);
            return null;
        }
        
        /// <summary>
        /// Returns every member, not just one page. The call recurses with start moved past the
        /// page it got until the last page is reached. A failure on any page is thrown.
        /// </summary>
        public List<PersonSummaryItem> GetPeopleInGroup(IntellimAccessCredentials creds, GroupModel group, int start = 0, int limit = 100) {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try {
                var uri = UriBase + "/API/PeopleGroupAPI/GetPeopleInGroup";
                var args = string.Empty;
                AddArgument(ref args, "name", group.Name, false);
                AddArgument(ref args, "id", group.Id, false);
                AddArgument(ref args, "externalId", group.ExternalId, false);
                AddArgument(ref args, "start", start, false);
                // The recursion steps start by the number of people each page returned, so any
                // limit, or a server that returns fewer, still reaches every member.
                AddArgument(ref args, "limit", limit, false);  // The maximum limit is hardcoded to 100
                SetCredentials(creds);

                Log.Debug("GetPeopleInGroup: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = Post(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                // Any failure in here, including one from a later page's recursive call or a reply
                // with no data, is thrown, so pages already fetched are never passed off as all.
                try {
                    var res = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<PersonSummaryItem>>>(response);

                    // We keep calling till we get all records
                    if (res?.Data != null && res.Data.Count > 0) {
                        // Count is treated as the total and compared against the people seen so
                        // far. Example with Count 250 and limit 100: start 0 gets 100, and 250 >
                        // 100, so it recurses at 100. That call gets 100, and 250 > 200, so it
                        // recurses at 200. That call gets 50, and 250 > 250 is false, so the chain
                        // returns 250 items. An empty page stops recursion even if Count is
                        // higher.
                        if (res.Data.Count > start + res.Data.Items.Count && res.Data.Items.Count > 0) {
                            List<PersonSummaryItem> list = GetPeopleInGroup(creds, group, start + res.Data.Items.Count, limit);
                            // Later pages are appended after this page's items, so the final list
                            // is in page order.
                            res.Data.Items.AddRange(list);
                        }
                    }

                    LogTiming(startTime);

                    return res.Data.Items;
                }
                catch (Exception ex) {
                    // The inner catch logs at Verbose and rethrows to the outer catch, which logs
                    // the same exception as an error. In a recursive chain, each level adds its
                    // own entries as the exception passes up.
                    Log.Verbose("Trapped error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                    LogTiming(startTime);

                    throw;
                }
            }
            catch (Exception error) {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);

                throw;
            }
        }

        /// <summary>
        /// Same paging and recursion as GetPeopleInGroup, against the GetPeopleNotInGroup endpoint.
        /// </summary>
        public List<PersonSummaryItem> GetPeopleNotInGroup(IntellimAccessCredentials creds, GroupModel group, int start = 0, int limit = 100) {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try {
                var uri = UriBase + "/API/PeopleGroupAPI/GetPeopleNotInGroup";
                var args = string.Empty;
                AddArgument(ref args, "name", group.Name, false);
                AddArgument(ref args, "id", group.Id, false);
                AddArgument(ref args, "externalId", group.ExternalId, false);
                AddArgument(ref args, "start", start, false);
                AddArgument(ref args, "limit", limit, false);  // The maximum limit is hardcoded to 100
                SetCredentials(creds);

                Log.Debug("GetPeopleNotInGroup: '" + uri + "', '" + args + "'");
                Credential cred = CredentialCache[creds];
                string response = Post(uri, args, cred.Username, cred.Password, cred.Cookies, cred.Token);

                try {
                    // The reply is not null-checked before the recursion test below, so a response
                    // without Data throws there and passes through both catches.
                    var res = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<PersonSummaryItem>>>(response);

                    // We keep calling till we get all records
                    if (res.Data.Count > start + res.Data.Items.Count && res.Data.Items.Count > 0) {
                        List<PersonSummaryItem> list = GetPeopleNotInGroup(creds, group, start + res.Data.Items.Count, limit);
                        res.Data.Items.AddRange(list);
                    }

                    LogTiming(startTime);

                    return res.Data.Items;
                }
                catch (Exception ex) {
                    // Logged at Notes level here, where GetPeopleInGroup uses Verbose, before the
                    // outer catch logs it as an error.
                    Log.Notes("Trapped error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                    LogTiming(startTime);

                    throw;
                }
            }
            catch (Exception error) {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);

                throw;
            }
        }
    }
}
