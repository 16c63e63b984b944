/*
 * Sends lock, unlock or revert requests for the doors that belong to a set of behaviors.
 * UpdateBehavior insists that a lock status is present and then hands the work to
 * ModifyLockStatus. ModifyLockStatus first turns the behavior ids into one list of door ids, with
 * no repeats, by sending one GetDoorsInBehavior POST per behavior. It then chooses a door endpoint
 * from the status and builds the doorids argument, plus a duration for the lock and unlock
 * endpoints. Both public methods log timing and rethrow any failure after logging it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using IntellimAccess.Api.Contracts;

// ReSharper disable once CheckNamespace
namespace IntellimAccess.Api
{
    public class Behaviors : ApiBase
    {
        public Behaviors(CredentialCache creds, IIntellimApiConfig apiConfig) : base(creds, apiConfig) { }

        /// <summary>
        /// Acts only when LockStatus has a value, and returns ModifyLockStatus's response
        /// unchanged. A missing status raises ApiException code -2, which the catch below logs and
        /// rethrows like any other failure.
        /// </summary>
        public string UpdateBehavior(BehaviorFormData behavior, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;
            try
            {
                if (behavior.LockStatus.HasValue)
                {
                    var results = ModifyLockStatus(behavior, creds);
                    LogTiming(time);
                    return results;
                }

                LogTiming(time);
                throw new ApiException(-2, "LockStatus value must be provided");
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// When doorId has a value, the resolved list is ignored. With Id 7 and behaviors that
        /// resolve to doors 3 and 5, only 7 is sent as doorids.
        /// </summary>
        private void AddDoorIdArgument(ref string arguments, int? doorId, List<int> doorIds)
        {
            if (doorId.HasValue)
                AddArgument(ref arguments, "doorids", doorId);
            else
                AddArgument(ref arguments, "doorids", doorIds);
        }

        public string ModifyLockStatus(BehaviorFormData behavior, IntellimAccessCredentials creds)
        {
            string arguments = string.Empty;

            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            try
            {
                // The door lookups run before the status is examined, one POST per behavior id.
                // BehaviorIds must therefore be non-null, and an invalid status still sends those
                // requests.
                var doors = GetDoorsFromBehaviors(creds, behavior.BehaviorIds);
                string uri;

                // This method is public and checks LockStatus itself. A null status and an enum
                // value not listed below both end in ApiException code -1.
                if (behavior.LockStatus != null)
                    switch (behavior.LockStatus.Value)
                    {
                        case LockStatus.BehaviorUnlock:
                            uri = UriBase + Doors.UNLOCK_DOORS;
                            AddDoorIdArgument(ref arguments, behavior.Id, doors);
                            AddArgument(ref arguments, "duration", behavior.Duration);
                            break;

                        case LockStatus.ResetCycle:
                        case LockStatus.BehaviorLock:
                            uri = UriBase + Doors.LOCK_DOORS;
                            AddDoorIdArgument(ref arguments, behavior.Id, doors);
                            AddArgument(ref arguments, "duration", behavior.Duration);
                            break;

                        // Normal and OverrideSchedule both revert the doors, and unlike lock and
                        // unlock they send no duration.
                        case LockStatus.Normal:
                        case LockStatus.OverrideSchedule:
                            uri = UriBase + Doors.REVERT_DOORS;
                            AddDoorIdArgument(ref arguments, behavior.Id, doors);
                            break;

                        default:
                            LogTiming(time);
                            throw new ApiException(-1, "Invalid LockStatus value");
                    }
                else
                {
                    LogTiming(time);
                    throw new ApiException(-1, "Invalid LockStatus value");
                }

                Log.DebugFormat("Behaviors::ModifyLockStatus: '{0}', '{1}'", uri, arguments);

                var data = PostUri(creds, uri, arguments);

                LogTiming(time);
                return data;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }
        }

        /// <summary>
        /// Merges the doors of all the given behaviors, keeping the order in which each door is
        /// first seen. Behaviors with doors [1, 2] and [2, 3] give [1, 2, 3], and an empty id list
        /// gives an empty list.
        /// </summary>
        private List<int> GetDoorsFromBehaviors(IntellimAccessCredentials creds, List<int> behaviorIds)
        {
            var retVal = new List<int>();

            foreach (var behaviorId in behaviorIds)
            {
                var doors = GetDoorsFromBehavior(creds, behaviorId);
                foreach (var id in doors)
                {
                    if (!retVal.Contains(id))
                        retVal.Add(id);
                }
            }
            return retVal;
        }

        /// <summary>
        /// This is an iterator, so nothing in it runs until the result is enumerated, not even the
        /// logging or the POST. GetDoorsFromBehaviors enumerates it at once in its inner loop. The
        /// behavior id is sent as a form-style body such as id=7.
        /// </summary>
        private IEnumerable<int> GetDoorsFromBehavior(IntellimAccessCredentials creds, int behaviorId)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");
            var time = DateTime.UtcNow;

            var uri = UriBase + "/API/DoorBehaviorsAPI/GetDoorsInBehavior";
            var data = string.Format(@"id={0}", behaviorId);
            Log.DebugFormat("GetDoorsFromBehavior: '{0}', '{1}'", uri, data);

            string results;
            try
            {
                results = PostUri(creds, uri, data);
            }
            catch (ApiException ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(time);
                throw;
            }

            var doorResults = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<DoorItem>>>(results);
            foreach (var door in doorResults.Data.Items)
                yield return door.Id;
        }
    }
}
