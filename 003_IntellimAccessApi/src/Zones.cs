/*
 * Wraps the zone endpoints of a remote access-control HTTP API: listing zone names, reading and
 * setting the operator's scope, looking up operator zones, and changing the lock state of doors in
 * a set of zones. A lock change first resolves the zones to distinct door ids with one request per
 * zone. It then picks the lock, unlock or revert door endpoint from LockStatus and posts once.
 * Methods that call Post or Get directly first call SetCredentials and then read
 * CredentialCache[creds] for the username, password, cookies and token sent with the request. Each
 * public method except UpdateZones logs its timing on success and failure, and rethrows after
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntellimAccess.Api.Contracts;
using Garbenia.EAC.Utilities.Log;
using System.Threading;
using log4net;
using System.Reflection;

namespace IntellimAccess.Api
{
    /// <summary>
    /// Relies on ApiBase for UriBase, the credential cache, the serializer and the Post, Get and
    /// PostUri helpers that send requests.
    /// </summary>
    public class Zones : ApiBase
    {
        public Zones(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig)
        {
        }

        /// <summary>
        /// Only lock changes are handled here. A missing LockStatus gives ApiException code -2,
        /// which differs from the -1 that ModifyLockStatus uses for an unrecognised value.
        /// </summary>
        public string UpdateZones(ZoneStatusFormData zone, IntellimAccessCredentials creds)
        {
            if (zone.LockStatus.HasValue)
                return ModifyLockStatus(zone, creds);
            else
                throw new ApiException(-2, "LockStatus value must be provided");
        }

        public string GetZoneNames(IntellimAccessCredentials creds, int start, int limit)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            // Captured before the try so that LogTiming can measure the elapsed time on both the
            // return path and the catch path.
            var startTime = DateTime.UtcNow;
            try
            {
                SetCredentials(creds);
                string uri = UriBase + "/API/ZonesAPI/List";
                string arguments = string.Empty;
                // start and limit are forwarded without checks as paging values; dir fixes the
                // listing order to ascending.
                AddArgument(ref arguments, "start", start);
                AddArgument(ref arguments, "limit", limit);
                AddArgument(ref arguments, "dir", "ASC");

                Log.Debug("GetZonesNamesValues: '" + uri + "', '" + arguments + "'");
                // Read after SetCredentials(creds), the same order every method here keeps before
                // reading the cache entry.
                var cred = CredentialCache[creds];
                var retVal = Post(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);
                LogTiming(startTime);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }
        public string ModifyLockStatus(ZoneStatusFormData zone, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var startTime = DateTime.UtcNow;
            try
            {

                string uri = string.Empty;
                string arguments = string.Empty;
                // Resolving doors sends one request per zone. An unknown zone id raises
                // ApiException -1 from GetDoorsFromZone, which the catch below logs and rethrows.
                var doorIds = GetDoorsFromZones(creds, zone.ZoneIds);
                // When there are no doors, no lock request is sent and a success JSON message is
                // returned instead. For example, zones [3,7] give "Zone Id(s) 3,7 has no
                // associated Doors".
                if (doorIds == null || doorIds.Count == 0)
                {
                    var zoneIdText = ShowZoneIds(zone.ZoneIds);
                    var model = new SuccessDataErrorsModel()
                    {
                        success = "true",
                        data = "Zone Id(s) " + zoneIdText + " has no associated Doors"
                    };
                    Log.WarnFormat("ModifyLockStatus found no doors for zone(s) {0}", zoneIdText);

                    return Serializer.Serialize(model, Garbenia.EAC.WebSerializer.SerializeFormat.Json);
                }
                switch (zone.LockStatus)
                {
                    case LockStatus.UnlockTemporarily:
                        uri = UriBase + Doors.UNLOCK_DOORS;
                        // A set DoorId replaces the resolved door list in the request, but the
                        // zones are still resolved and the empty check above still applies.
                        AddDoorIdArgument(ref arguments, zone.DoorId, doorIds);
                        AddArgument(ref arguments, "duration", zone.Duration);
                        Log.Debug("UnlockDoors: '" + uri + "', '" + arguments + "'");
                        break;

                    // Both lock states use the lock endpoint; only LockFromAccess also sends
                    // lockdown=true.
                    case LockStatus.Locked:
                    case LockStatus.LockFromAccess:
                        uri = UriBase + Doors.LOCK_DOORS;
                        AddDoorIdArgument(ref arguments, zone.DoorId, doorIds);
                        AddArgument(ref arguments, "duration", zone.Duration);
                        if (zone.LockStatus == LockStatus.LockFromAccess)
                            AddArgument(ref arguments, "lockdown", true);
                        Log.Debug("LockDoors: '" + uri + "', '" + arguments + "'");
                        break;

                    // Both restore states go to the revert endpoint, and no duration is sent.
                    case LockStatus.RestoreFromUnlock:
                    case LockStatus.RestoreLockFromAccess:
                        uri = UriBase + Doors.REVERT_DOORS;
                        AddDoorIdArgument(ref arguments, zone.DoorId, doorIds);
                        Log.Debug("RevertDoors: '" + uri + "', '" + arguments + "'");
                        break;
                    // The throw is inside the try, so the catch below also logs the error and
                    // rethrows it.
                    default:
                        LogTiming(startTime);
                        throw new ApiException(-1, "Invalid LockStatus value");
                }

                Log.DebugFormat("ModifyLockStatus: '{0}', '{1}'", uri, arguments);
                // PostUri takes creds itself rather than the cached username, password, cookies
                // and token that Post needs.
                var retVal = PostUri(creds, uri, arguments);
                LogTiming(startTime);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
        }
        public ScopeItem GetScope(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var startTime = DateTime.UtcNow;
            try
            {
                string uri = UriBase + "/API/ZonesAPI/GetScope";
                SetCredentials(creds);
                Log.Debug("GetScope: '" + uri + "'");
                var cred = CredentialCache[creds];
                var result = Get(uri, cred.Username, cred.Password, cred.Cookies, cred.Token);
                // The response is a container envelope, and only its Data part is returned to the
                // caller.
                var retVal = Serializer.Deserialize<ExtJsContainer<ScopeItem>>(result, Garbenia.EAC.WebSerializer.SerializeFormat.Json, true);

                LogTiming(startTime);
                return retVal.Data;

            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
        }
        public string SetScope(int id, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var startTime = DateTime.UtcNow;
            try
            {
                string uri = UriBase + "/API/ZonesAPI/SetScope";
                string arguments = string.Empty;
                // The scope id is sent as the form argument id, and the server's raw reply is
                // returned.
                AddArgument(ref arguments, "id", id);

                Log.Debug("SetScope: '" + uri + "', '" + arguments + "'");
                var retVal = PostUri(creds, uri, arguments);
                LogTiming(startTime);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
        }
        public string GetOperatorZones(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var startTime = DateTime.UtcNow;
            try
            {
                string uri = UriBase + "/API/ZonesAPI/LookupOperatorZones";
                string arguments = string.Empty;

                Log.Debug("GetOperatorZones: '" + uri + "'");
                SetCredentials(creds);
                var cred = CredentialCache[creds];
                // Posted with an empty argument string, so the zones returned depend only on the
                // credentials.
                var retVal = Post(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);
                LogTiming(startTime);
                return retVal;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
        }

        /// <summary>
        /// Because this is an iterator, nothing in its body runs, including the request and the
        /// logging, until the result is enumerated. Its exceptions therefore surface at that point,
        /// inside GetDoorsFromZones.
        /// </summary>
        private IEnumerable<int> GetDoorsFromZone(IntellimAccessCredentials creds, int zoneId)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var startTime = DateTime.UtcNow;

            string response;
            try
            {
                string uri = UriBase + "/API/ZonesAPI/GetDoorsForZone/";
                string arguments = String.Empty;
                AddArgument(ref arguments, "id", zoneId);

                SetCredentials(creds);
                Log.Debug("GetDoorsFromZone: '" + uri + "', '" + arguments + "'");
                var cred = CredentialCache[creds];
                // The catch always rethrows, so response is assigned whenever execution reaches
                // the deserialization below.
                response = Post(uri, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);
                LogTiming(startTime);
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
            ExtJsContainer<ZoneItem> obj;
            try
            {
                obj = Serializer.Deserialize<ExtJsContainer<ZoneItem>>(response, Garbenia.EAC.WebSerializer.SerializeFormat.Json, true);
                // A null container or a false Success flag throws here. That exception, like any
                // deserialization error, becomes ApiException -1 naming the zone id.
                if (obj?.Success != true) throw new Exception();
            }
            catch (Exception)
            {
                throw new ApiException(-1, string.Format("Zone Id {0} not valid", zoneId));
            }

            // A null Data or Doors yields no ids, so the zone counts as having no doors.
            if (obj.Data?.Doors != null)
                foreach (var door in obj.Data.Doors)
                    yield return door.Id;
        }

        /// <summary>
        /// At both call sites the value passed as zoneId is zone.DoorId. When it is non-null, that
        /// single id is sent as doorids; otherwise the whole list is sent.
        /// </summary>
        private void AddDoorIdArgument(ref string arguments, int? zoneId, List<int> doorIds)
        {
            if (zoneId != null)
                AddArgument(ref arguments, "doorids", zoneId);
            else
                AddArgument(ref arguments, "doorids", doorIds);
        }

        String ShowZoneIds(List<int> list)
        {
            if (list == null)
                return string.Empty;
            // Joins the ids with commas and trims the trailing comma. For example, [3,7] builds
            // "3,7," and returns "3,7"; an empty list gives an empty string.
            return list.Aggregate(string.Empty, (current, i) => current + (i.ToString() + ",")).TrimEnd(',');
        }
        List<int> GetDoorsFromZones(IntellimAccessCredentials creds, List<int> zoneIds)
        {
            var doorIds = new List<int>();
            if (zoneIds == null)
                return doorIds;

            // The query is lazy, so each door id is added before the next one is tested, and
            // Contains removes duplicates in first-seen order. For example, zone 1 with doors
            // [10,11] and zone 2 with doors [11,12] give [10,11,12].
            foreach (int doorId in from zoneId in zoneIds from doorId in GetDoorsFromZone(creds, zoneId) where !doorIds.Contains(doorId) select doorId)
            {
                doorIds.Add(doorId);
            }
            // A null zoneIds returns an empty list, which ModifyLockStatus reports as having no
            // associated doors, with an empty id text.
            return doorIds;
        }
    }
}
