/*
 * Wraps the EventsAPI endpoints for creating events, raising alarms, reading events by id or time,
 * keep-alive, looking up reasons and alarm levels, and posting notifications. Every method follows
 * the same sequence. It logs its name, notes the start time, builds the endpoint URI from UriBase,
 * appends named arguments with AddArgument and logs the request. It then posts and returns the raw
 * response string after LogTiming. On failure the catch logs an error, logs timing and rethrows
 * with throw; so the stack trace is kept. Most calls go through PostUri with the caller's
 * credentials; KeepAlive reads the cached credential and calls Post directly.
 */
using System;
using System.Reflection;
using Garbenia.EAC.Utilities;
using IntellimAccess.Api.Contracts;
using Garbenia.EAC.Utilities.Log;
using System.Linq;

namespace IntellimAccess.Api
{
    public class Events : ApiBase
    {
        public Events(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        /// <summary>
        /// Marked obsolete with error set to true, so any code calling this overload fails to
        /// compile. The body only returns null and sends nothing.
        /// </summary>
        [Obsolete("Included for old peripheral plugins", true)]
        public string CreateEvent(NewEventFormData contract) {
            return null;
        }

        public string CreateEvent(NewEventFormData contract, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            // This check sits before the try, so a missing Category goes straight to the caller
            // without the error log or timing entry the catch would add.
            if( string.IsNullOrEmpty(contract.Category) )
            {
                throw new Exception("New Event must contain at least the Event Category");
            }

            try
            {
                var uri = UriBase + "/API/EventsAPI/GenerateEvent";
                var args = string.Empty;

                AddArgument(ref args, "category", contract.Category, false);
                AddArgument(ref args, "manufacturer", contract.Manufacturer, false);
                AddArgument(ref args, "author", contract.Author, false);
                AddArgument(ref args, "action", contract.Action, false);
                AddArgument(ref args, "reason", contract.Reason, false);
                AddArgument(ref args, "result", contract.Result, false);
                AddArgument(ref args, "device", contract.Device, false);
                AddArgument(ref args, "siteCode", contract.SiteCode, false);
                AddArgument(ref args, "cardCode", contract.CardCode, false);
                // Creation time is sent only when it is later than 1 January 2013. An unset
                // CreatedUTC, which is DateTime.MinValue, fails this test and leaves out both
                // createdUTC and createdUTCOffset.
                if( contract.CreatedUTC > new DateTime(2013, 01, 01) )
                {
                    AddArgument( ref args, "createdUTC", contract.CreatedUTC, false );
                    // A null or empty offset is sent as "0".
                    AddArgument( ref args, "createdUTCOffset", string.IsNullOrEmpty(contract.CreatedUTCOffset) ? "0" : contract.CreatedUTCOffset, false );
                }
                AddArgument(ref args, "doorId", contract.DoorId, false);
                AddArgument(ref args, "credentialId", contract.CredentialId, false);
                AddArgument(ref args, "systemZoneId", contract.SystemZoneId, false);
                Log.Debug("CreateEvent: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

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

        public string RaiseAlarm(RaiseAlarmFormData contract, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/RaiseAlarm";
                var args = string.Empty;
                AddArgument(ref args, "eventId", contract.EventId, false);
                // A null Severity is sent as 128. Any value the contract holds, including 0, is
                // passed as is.
                AddArgument(ref args, "severity", contract.Severity.HasValue ? contract.Severity : 128, false);

                Log.Debug("RaiseAlarm: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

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

        public string GetEvents(IntellimAccessCredentials creds, int lastEventId, DateTime start,
                                int limit)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/GetEvents";
                string args = string.Empty;
                AddArgument(ref args, "lastEventId", lastEventId, false);
                // The start time goes out in the round-trip "o" format under the name
                // latestPersistedUtc. That format keeps fractional seconds and the DateTimeKind:
                // Utc adds a Z suffix, Local adds an offset, and Unspecified adds neither.
                AddArgument(ref args, "latestPersistedUtc", start.ToString("o"), false);
                AddArgument(ref args, "limit", limit, false);
                Log.Debug("GetEvents: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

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

        /// <summary>
        /// Pages forward by event id alone. The caller passes the last id it holds plus a page
        /// size.
        /// </summary>
        public string GetEventsSinceId(IntellimAccessCredentials creds, int lastEventId, int pageSize) {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try {
                var uri = UriBase + "/API/EventsAPI/GetEventsSinceId";
                string args = string.Empty;
                AddArgument(ref args, "lastEventId", lastEventId, false);
                // pageSize is sent under the name limit, the same name GetEvents uses.
                AddArgument(ref args, "limit", pageSize, false);
                Log.Debug("GetEventsSinceId: '" + uri + "', '" + args + "'");

                string response = PostUri(creds, uri, args);

                LogTiming(startTime);

                return response;
            }
            catch (Exception error) {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string KeepAlive(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                SetCredentials(creds);

                var uri = UriBase + "/API/EventsAPI/KeepAlive";
                string args = string.Empty;

                Log.Debug("KeepAlive: '" + uri + "'");
                // SetCredentials is called before CredentialCache is indexed with the same creds.
                // The username, password, cookies and token of that cached entry are then passed
                // to Post with an empty argument string.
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

        public string GetEventsSummarySinceId(IntellimAccessCredentials creds, int lastEventId, int minAlarmValue, int pageSize)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/GetEventsSummarySinceId";
                string args = string.Empty;
                // Same paging as GetEventsSinceId with an added minAlarmValue filter; pageSize
                // again goes out as limit.
                AddArgument(ref args, "lastEventId", lastEventId, false);
                AddArgument(ref args, "minAlarmValue", minAlarmValue, false);
                AddArgument(ref args, "limit", pageSize, false);
                Log.Debug("GetEventsSummarySinceId: '" + uri + "', '" + args + "'");

                string response = PostUri(creds, uri, args);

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

        public string GetEventHistory(EventHistoryFormData filter, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/GetEventHistory";
                var args = string.Empty;
                // The filter's properties are mapped one to one onto request arguments. No checks
                // are made here on the limit or on the order of the start and end times.
                AddArgument(ref args, "limit", filter.Limit, false);
                AddArgument(ref args, "minAlarmValue", filter.MinAlarmValue, false);
                AddArgument(ref args, "startTimeUTC", filter.StartTimeUTC, false);
                AddArgument(ref args, "endTimeUTC", filter.EndTimeUTC, false);
                AddArgument(ref args, "search", filter.Search, true);
                AddArgument(ref args, "doorIds", filter.DoorIds, false);
                AddArgument(ref args, "personIds", filter.PersonIds, false);
                AddArgument(ref args, "reasonIds", filter.ReasonIds, false);

                Log.Debug("GetEventHistory: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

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

        public string GetReasons(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try {
                var uri = UriBase + "/API/EventsAPI/GetEventReasons";

                Log.Debug("GetReasons: '" + uri + "'");

                // This endpoint takes no arguments, so an empty string is posted.
                var response = PostUri(creds, uri, "");

                LogTiming(startTime);

                return response;
            }
            catch ( Exception error ) {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", error);
                LogTiming(startTime);


                throw;
            }
        }

        public string GetAlarmLevels(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/GetEventAlarmLevels";

                Log.Debug("GetAlarmLevels: '" + uri + "'");

                // Like GetReasons, the request carries no arguments.
                var response = PostUri(creds, uri, "");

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

        public string PostNotification(NotificationFormData contract, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;

            try
            {
                var uri = UriBase + "/API/EventsAPI/Notification";
                var args = string.Empty;

                // A null EventId counts as 0, so both null and 0 are rejected. The three checks
                // run in order and the first failure wins. Each ApiException carries its own
                // negative code (-1, -2, -3), and because the checks are inside the try they are
                // logged and timed before being rethrown.
                if ((contract.EventId ?? 0) == 0)
                {
                    throw new ApiException(-1, "Must provide a valid Event Id");
                }

                if (contract.ToGroupIds == null || !contract.ToGroupIds.Any())
                {
                    throw new ApiException(-2, "ToGroupIds cannot be empty");
                }

                if (string.IsNullOrWhiteSpace(contract.TemplateName))
                {
                    throw new ApiException(-3, "TemplateName cannot be empty");
                }

                // Only the three fields checked above are validated. Channel, customMessage,
                // subject and credentialTypeId are handed to AddArgument as they are.
                AddArgument(ref args, "toGroupIds", contract.ToGroupIds, false);
                AddArgument(ref args, "templateName", contract.TemplateName, false);
                AddArgument(ref args, "channel", contract.Channel, false);
                AddArgument(ref args, "customMessage", contract.CustomMessage, false);
                AddArgument(ref args, "subject", contract.Subject, false);
                AddArgument(ref args, "eventId", contract.EventId, false);
                AddArgument(ref args, "credentialTypeId", contract.CredentialTypeId, false);

                Log.Debug("PostNotification: '" + uri + "', '" + args + "'");

                var response = PostUri(creds, uri, args);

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
    }
}
