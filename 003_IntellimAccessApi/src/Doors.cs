/*
 * Wraps the door endpoints of a remote access-control web API. Each public method builds a
 * form-style argument string with AddArgument, posts it to a path under UriBase through the
 * inherited ApiBase helpers, and returns either the raw response text or a deserialized contract.
 * Create, update and replace calls parse the reply as a DoorIdResponse and turn an id of zero or
 * less into an ApiException whose text comes from GetRequestErrorMessage. Lock changes go through
 * InitiateDoorUpdate or ModifyLockStatus, where Toggle first reads the door summary via
 * GetDoorSummary and then re-enters ModifyLockStatus with a concrete status. Most public methods
 * log their entry, log and rethrow any exception, and record elapsed time from a UTC start stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Garbenia.EAC.Utilities.Log;
using IntellimAccess.Api.Contracts;

namespace IntellimAccess.Api
{
    public class Doors : ApiBase
    {
        /// <summary>
        /// Error codes the server puts in the door id field when a create, update or replace fails.
        /// The checks below treat any id of zero or less as a failure, which is why every value
        /// here is negative, and GetRequestErrorMessage maps each one to text.
        /// </summary>
        public enum DoorRequestErrorId
        {

            DeviceAlreadyInUse = -100,
            CouldNotCreateDevice = -101,
            CouldNotRegisterDevice = -102,
            DoorDoesNotExist = -103,
            InvalidDeviceType = -104,
            InvalidBehavior = -105,
            InvalidDoorType = -106,
            InvalidInZone = -107,
            InvalidOutZone = -108,
            InvalidReaderMode = -109,
            InvalidAccess = -110
        }

        /// <summary>
        /// Passes the shared credential cache and API configuration straight to ApiBase. UriBase
        /// and CredentialCache, used throughout, are inherited members.
        /// </summary>
        public Doors(CredentialCache creds, IIntellimApiConfig apiConfig)
            : base(creds, apiConfig)
        {
        }

        /// <summary>
        /// Sends every field of the request, including device identity and network settings, in one
        /// post. The reply is parsed only to check the new id, and the caller gets the unparsed
        /// response text. For example, a reply whose DoorId is -101 throws ApiException(-101,
        /// "Could Not Create Device"), while 0 gives "Unknown error code: 0".
        /// </summary>
        public string CreateDoor(DoorCreateRequest door, IntellimAccessCredentials creds)
        {
            // Same pattern as the other wrappers: log entry, take a UTC start time, and in finally
            // log how long the call took whether it succeeded or threw.
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/CreateDoor";
                // Starts empty. AddArgument takes it by ref and extends it with one name/value
                // pair per call, so the order of these calls is the order the pairs are sent.
                var arguments = string.Empty;

                AddArgument(ref arguments, "name", door.Name);
                AddArgument(ref arguments, "deviceType", door.DeviceType);
                AddArgument(ref arguments, "serialNumber", door.SerialNumber);
                AddArgument(ref arguments, "dateCode", door.DateCode);
                AddArgument(ref arguments, "ipAddress", door.IpAddress);
                AddArgument(ref arguments, "port", door.Port);
                AddArgument(ref arguments, "doorTypeId", door.DoorTypeId);
                AddArgument(ref arguments, "behaviorId", door.BehaviorId);
                AddArgument(ref arguments, "timeZoneId", door.TimeZoneId);
                AddArgument(ref arguments, "inZoneId", door.InZoneId);
                AddArgument(ref arguments, "outZoneId", door.OutZoneId);
                AddArgument(ref arguments, "reader2Mode", door.Reader2Mode);
                AddArgument(ref arguments, "latitude", door.Latitude);
                AddArgument(ref arguments, "longitude", door.Longitude);

                Log.Debug("CreateDoor: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);
                var value = Serializer.Deserialize<DoorIdResponse>(response);
                // A non-positive id is the server's failure signal. The raw value is kept as the
                // exception code so callers can compare it with DoorRequestErrorId.
                if (value.DoorId <= 0)
                {
                    throw new ApiException(value.DoorId, GetRequestErrorMessage(value.DoorId));
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                // Bare throw rethrows the same exception with its stack intact after logging, so
                // callers still see ApiException codes unchanged.
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Unlike the other single-door getters, this returns a parsed DoorConfigurationContract,
        /// and it validates both the id passed in and the id in the reply.
        /// </summary>
        public DoorConfigurationContract GetDoorConfiguration(int id, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorConfiguration";
                string arguments = string.Empty;
                // Rejects 0 and negative ids with code -1 before any network call.
                if (id <= 0)
                {
                    throw new ApiException(-1, "Door id must be specified");
                }
                AddArgument(ref arguments, "id", id);

                Log.Debug("GetDoorConfiguration: '" + address + "', '" + arguments + "'");

                string response = PostUri(creds, address, arguments);
                // Uses the inherited Deserialize rather than Serializer.Deserialize. A null result
                // becomes an ApiException instead of a null return.
                var value = Deserialize<DoorConfigurationContract>(response);
                if (value == null)
                {
                    throw new ApiException(-1, "Could not get configuration");
                }
                
                // A reply id of zero or less is an error code. Only the DoorDoesNotExist code gets
                // its own message here; other codes go out through the one-argument ApiException
                // constructor.
                if (value.Id <= 0)
                {
                    if (value.Id == DoorRequestErrorId.DoorDoesNotExist.GetHashCode())
                    {
                        throw new ApiException(value.Id, "Door does not exist");
                    }
                    throw new ApiException(value.Id);
                }
                return value;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Same flow as CreateDoor, but keyed by the existing door id and without the device fields
        /// (type, serial, date code, IP, port), which ReplaceDoor carries. Error codes in the reply
        /// are mapped the same way.
        /// </summary>
        public string UpdateDoorConfiguration(DoorConfigurationRequest door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/UpdateDoorConfiguration";
                var arguments = string.Empty;

                AddArgument(ref arguments, "id", door.DoorId);
                AddArgument(ref arguments, "name", door.Name);
                AddArgument(ref arguments, "doorTypeId", door.DoorTypeId);
                AddArgument(ref arguments, "behaviorId", door.BehaviorId);
                AddArgument(ref arguments, "timeZoneId", door.TimeZoneId);
                AddArgument(ref arguments, "inZoneId", door.InZoneId);
                AddArgument(ref arguments, "outZoneId", door.OutZoneId);
                AddArgument(ref arguments, "reader2Mode", door.Reader2Mode);
                AddArgument(ref arguments, "latitude", door.Latitude);
                AddArgument(ref arguments, "longitude", door.Longitude);

                Log.Debug("UpdateDoorConfiguration: '" + address + "', '" + arguments + "'");

                string response = PostUri(creds, address, arguments);
                var value = Serializer.Deserialize<DoorIdResponse>(response);
                if (value.DoorId <= 0)
                {
                    throw new ApiException(value.DoorId, GetRequestErrorMessage(value.DoorId));
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Swaps the hardware behind an existing door by posting the door id with the new device's
        /// type, serial, date code, IP and port to the ReplaceDoorDevice endpoint. Its debug line
        /// is labelled PutDoorDevice, so search logs under that name.
        /// </summary>
        public string ReplaceDoor(DoorReplaceRequest door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/ReplaceDoorDevice";
                var arguments = string.Empty;

                AddArgument(ref arguments, "id", door.DoorId);
                AddArgument(ref arguments, "deviceType", door.DeviceType);
                AddArgument(ref arguments, "serialNumber", door.SerialNumber);
                AddArgument(ref arguments, "dateCode", door.DateCode);
                AddArgument(ref arguments, "ipAddress", door.IpAddress);
                AddArgument(ref arguments, "port", door.Port);

                Log.Debug("PutDoorDevice: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);
                var value = Serializer.Deserialize<DoorIdResponse>(response);
                if (value.DoorId <= 0)
                {
                    throw new ApiException(value.DoorId, GetRequestErrorMessage(value.DoorId));
                }

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Picks a lookup path from the request: a positive id goes to GetDoorSummary, otherwise
        /// the serial number goes to GetDoorBySerialNumber. Both return JSON text, but of different
        /// shapes: a door summary versus a serialized DoorSerialNumberResponse.
        /// </summary>
        public string GetDoor(DoorRequest request, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            // Id wins when positive; otherwise DoorIds is used as the id. For example, Id 0 with
            // DoorIds 7 gives 7, and Id 4 with DoorIds 7 gives 4. This runs before the try, so a
            // null request throws without the error log or the timing line.
            var id = request.Id > 0 ? request.Id : request.DoorIds;

            var startTime = DateTime.UtcNow;
            try
            {
                // Throws only when neither key is usable. The serial number is consulted only when
                // the id is not positive, so when both are present the id is used.
                if (id <= 0 && string.IsNullOrEmpty(request.SerialNumber))
                {
                    throw new ApiException(-1, "Door id or serial number must be specified");
                }

                if (id > 0)
                {
                    return GetDoorSummary(id, creds);
                }
                else
                {
                    return GetDoorBySerialNumber(request.SerialNumber, creds);
                }
            }
            catch (Exception ex)
            {
                // Errors from the delegated call were already logged by that method, so one
                // failure produces two error entries, one per method.
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Dispatches on which status is set. LockStatus takes priority over UpdateStatus, so data
        /// carrying both is treated as a lock change. There is no logging or timing here; the
        /// called method does both.
        /// </summary>
        public string InitiateDoorUpdate(DoorStatusFormData door, IntellimAccessCredentials creds)
        {
            if (door.LockStatus != null)
            {
                return ModifyLockStatus(door, creds);
            }
            else if (door.UpdateStatus != null)
            {
                return UpdateDevice(door, creds);
            }
            else
            {
                throw new ApiException(-1, "Invalid door update data");
            }
        }

        /// <summary>
        /// Asks the server to grant access at a door for a card identified by site code plus card
        /// code, posted to the people API rather than the doors API. The response is returned
        /// without inspection, so the caller must read grant or denial from the text.
        /// </summary>
        public string RequestAccess(AccessRequestContract door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/PeopleAPI/RequestAccess";

                // A null door id fails early with the DoorDoesNotExist code (-103), and no request
                // is sent.
                if (door.DoorId == null)
                {
                    throw new ApiException(DoorRequestErrorId.DoorDoesNotExist.GetHashCode(),
                        "Door Does Not Exist");
                }

                var arguments = string.Empty;
                AddArgument(ref arguments, "doorId", door.DoorId);
                AddArgument(ref arguments, "unlockOnGrant", door.UnlockOnGrant);
                AddArgument(ref arguments, "readerId", door.ReaderId);
                AddArgument(ref arguments, "siteCode", door.SiteCode);
                AddArgument(ref arguments, "cardCode", door.CardCode);
                AddArgument(ref arguments, "updatePersonIfNecessary", door.UpdatePersonIfNecessary);
                AddArgument(ref arguments, "duration", door.Duration);

                Log.Debug("RequestAccess: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Maps the requested LockStatus to one of three endpoints: Unlocked to UNLOCK_DOORS,
        /// Locked and Lockdown to LOCK_DOORS, Reverted and UnLockdown to REVERT_DOORS. Doors are
        /// named by AddDoorIdArgument, where a single Id takes precedence over the DoorIds list.
        /// Toggle resolves to a concrete status and calls this method again; any other value throws
        /// before any post.
        /// </summary>
        public string ModifyLockStatus(DoorStatusFormData door, IntellimAccessCredentials creds)
        {
            string address;
            string arguments = string.Empty;
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            // Declared outside the switch so the Toggle branch can fill it inside the loop and
            // return it directly.
            string response = string.Empty;

            try
            {
                // A null status never reaches the cast below; it falls to the else and throws with
                // code -1.
                if (door.LockStatus != null)
                {
                    switch ((LockStatus)door.LockStatus)
                    {
                        case LockStatus.Unlocked:
                            address = UriBase + UNLOCK_DOORS;
                            AddDoorIdArgument(ref arguments, door);
                            AddArgument(ref arguments, "duration", door.Duration);
                            AddArgument(ref arguments, "lockdownBypass", door.LockdownBypass);
                            Log.Debug("UnlockDoors: '" + address + "', '" + arguments + "'");
                            break;
                        case LockStatus.Locked:
                        case LockStatus.Lockdown:
                            address = UriBase + LOCK_DOORS;
                            AddDoorIdArgument(ref arguments, door);
                            AddArgument(ref arguments, "duration", door.Duration);
                            AddArgument(ref arguments, "lockdownBypass", door.LockdownBypass);
                            // Lockdown reuses the lock endpoint and adds lockdown=true, while
                            // plain Locked sends no lockdown key at all.
                            if (door.LockStatus == LockStatus.Lockdown)
                            {
                                AddArgument(ref arguments, "lockdown", true);
                            }
                            Log.Debug("LockDoors: '" + address + "', '" + arguments + "'");
                            break;
                        case LockStatus.Reverted:
                        case LockStatus.UnLockdown:
                            // Revert sends only the door ids, with no duration or bypass, so
                            // Reverted and UnLockdown produce identical requests.
                            address = UriBase + REVERT_DOORS;
                            AddDoorIdArgument(ref arguments, door);
                            Log.Debug("RevertDoors: '" + address + "', '" + arguments + "'");
                            break;
                        // Toggle reads the current state and then calls this method again with
                        // LockStatus set to Unlocked or Reverted. The recursion therefore always
                        // lands in a non-Toggle branch and goes only one level deep.
                        case LockStatus.Toggle:
                            // A single Id replaces the whole DoorIds list with that one id. This
                            // clears the caller's list object, so it no longer holds its original
                            // ids after the call.
                            if (door.Id != null)
                            {
                                door.DoorIds.Clear();
                                door.DoorIds.Add((int) door.Id);
                            }
                            // Only the first door's summary is read, because both branches end
                            // with break. For ids 1, 5 and 9 with no Id, door 1's state picks the
                            // status, and the nested call then sends it for all three through the
                            // unchanged list. With no Id and an empty list, the loop never runs
                            // and an empty string is returned.
                            foreach (var doorId in door.DoorIds)
                            {
                                response = String.Empty;
                                var doorRequest = new DoorRequest(doorId);
                                response = GetDoorSummary(doorRequest.Id, creds);
                                // The summary reply is parsed as an ExtJs wrapper. Success false
                                // means the door could not be read, not that it is unlocked.
                                var resp = Serializer.Deserialize<ExtJsContainer<DoorStatusInfo>>(response);
                                if (resp.Success)
                                {
                                    var doorStatus = resp.Data;
 
                                   Log.DebugFormat("TOGGLE: Door Id {0}, IP {1}, Name {2} : IsForcedOpen:{3} IsHelOpen:{4} IsLockdown:{5} IsLocked:{6} IsOpen:{7}",
                                        doorId, doorStatus.Address, doorStatus.Name, doorStatus.IsForcedOpen,doorStatus.IsHeldOpen,doorStatus.IsLockdown,doorStatus.IsLocked,doorStatus.IsOpen);
                                    // Only IsLocked decides the new state; the forced-open,
                                    // held-open and lockdown flags are logged but not used.
                                    if (doorStatus.IsLocked)
                                    {
                                        Log.DebugFormat("Door {0}, IP {1}, Name {2} says it's locked, so we're unlocking it", doorId, doorStatus.Address, doorStatus.Name);
                                        door.LockStatus = LockStatus.Unlocked;
                                    }
                                    else
                                    {
                                        Log.DebugFormat("Door {0}, IP {1}, Name {2} says it's unlocked, so we're locking it", doorId, doorStatus.Address, doorStatus.Name);
                                        // An unlocked door goes to Reverted, which posts to
                                        // REVERT_DOORS, not to LOCK_DOORS.
                                        door.LockStatus = LockStatus.Reverted;
                                    }
                                    // With a concrete status, the nested call takes a non-Toggle
                                    // branch, posts once and returns the server's reply, which
                                    // becomes this call's result.
                                    response = ModifyLockStatus(door, creds);
                                    break;
                                }
                                else
                                {
                                    // On a failed read, the summary text itself is returned below
                                    // and no lock request is sent.
                                    Log.ErrorFormat("Could not get Door Summary for door {0}", doorRequest.Id);
                                    break;
                                }
                            }

                            // Returning here skips the shared post below, which the nested call
                            // has already made.
                            return response;
                        default:
                            throw new ApiException(-1, "Invalid LockStatus value");
                    }
                }
                else
                {
                    throw new ApiException(-1, "Invalid LockStatus value");
                }

                // Reached only from the Unlocked, Locked/Lockdown and Reverted/UnLockdown
                // branches, each of which has set address.
                Log.DebugFormat("ModifyLockStatus: '{0}', '{1}'", address, arguments);

                response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                // Also catches failures from the nested Toggle call, which has already logged them
                // once.
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Pages through a door's event history. The request uses only the fields of args; door is
        /// read only for the debug line, so its Id is not what gets sent.
        /// </summary>
        public string GetEventsForDoor(DoorStatusFormData door, DoorQueryString args, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                Log.DebugFormat("Get Events for Door {0}",door.Id);

                var address = UriBase + "/API/DoorsAPI/GetEventsForDoor";
                var arguments = string.Empty;

                AddArgument(ref arguments, "doorId", args.DoorId);
                AddArgument(ref arguments, "start", args.Start);
                AddArgument(ref arguments, "limit", args.Limit);
                AddArgument(ref arguments, "dir", args.Dir);
                AddArgument(ref arguments, "tzbias", args.TZBias);

                Log.Debug("GetDoorsEvents: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }
        /// <summary>
        /// Fetches one page from the door List endpoint, with start and limit passed through
        /// unchanged and the sort direction fixed at DESC. The raw text is returned.
        /// </summary>
        public string GetDoorNames(IntellimAccessCredentials creds, int start, int limit)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/List";
                var arguments = string.Empty;

                AddArgument(ref arguments, "start", start);
                AddArgument(ref arguments, "limit", limit);
                AddArgument(ref arguments, "dir", "DESC");

                Log.Debug("GetDoorNames: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }
        /// <summary>
        /// Energized picks between the energize and de-energize endpoints. Every other argument is
        /// sent the same way in both cases, so revert and duration apply to both.
        /// </summary>
        public string SetDoorInputOutputStates(DoorStatusFormData door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                string address;
                var arguments = string.Empty;

                if (door.Energized)
                {
                    address = UriBase + "/API/DoorsAPI/EnergizeInputOutputs";
                }
                else
                {
                    address = UriBase + "/API/DoorsAPI/DeenergizeInputOutputs";
                }
                // Joins the IO names with commas and removes every space, so names "Relay 1" and
                // "Aux" are sent as "Relay1,Aux". Names that differ only by spaces are sent
                // identically.
                AddArgument(ref arguments, "ioNames",string.Join(",", door.IONames).Trim().Replace(" ",""));
                AddArgument(ref arguments, "doorIds", door.DoorIds);
                AddArgument(ref arguments, "ioIds", door.IOIds);
                AddArgument(ref arguments, "revert", door.Revert);
                AddArgument(ref arguments, "duration", door.Duration);
                AddArgument(ref arguments, "expanderAddress", door.ExpanderAddress );
                Log.Debug("SetDoorOutputStates: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }
        /// <summary>
        /// Blocks or restores one card's access at the given doors through ModifyCardAccess;
        /// preventAccess chooses which.
        /// </summary>
        public string UpdateCardAccess(UpdateCardAccessFormData door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            // Without a reader id, the method returns the error text as its result instead of
            // throwing. This happens before the try, so no exception entry or timing line is
            // written, and a caller cannot tell this string from a server reply by type alone.
            if(!door.ReaderId.HasValue)
            {
                const string err = "PreventOrRestoreCardAccess requires the ReaderId!";
                Log.Error(err);
                return err;
            }

            try
            {
                var address = UriBase + "/API/DoorsAPI/ModifyCardAccess";
                var arguments = string.Empty;

                AddArgument(ref arguments, "preventAccess", door.PreventAccess);
                AddArgument(ref arguments, "doorIds", door.DoorIds);
                AddArgument(ref arguments, "siteCode", door.SiteCode);
                AddArgument(ref arguments, "cardCode", door.CardCode);
                AddArgument(ref arguments, "duration", door.Duration);
                AddArgument(ref arguments, "readerId", door.ReaderId);

                Log.Debug("PreventOrRestoreCardAccess: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// A single post by door id that returns the raw summary text. GetDoor returns it as is,
        /// while the Toggle branch of ModifyLockStatus parses it as
        /// ExtJsContainer&lt;DoorStatusInfo&gt;.
        /// </summary>
        public string GetDoorSummary(int doorId, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorSummaryById";
                var arguments = string.Empty;

                AddArgument(ref arguments, "id", doorId);

                Log.Debug("GetDoor: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }

        }

        /// <summary>
        /// Lookup list with no arguments; PostUri is called with only the address. The reply is
        /// parsed as a plain list of id/name pairs, not an ExtJs wrapper.
        /// </summary>
        public ICollection<IdNameContract> GetDoorTypes(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorTypes";

                Log.Debug("GetDoorTypes: '" + address + "'");

                var response = PostUri(creds, address);
                var jsonResp = Serializer.Deserialize<List<IdNameContract>>(response);
                return jsonResp;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Same shape as GetDoorTypes, reading the behavior list from its own endpoint.
        /// </summary>
        public ICollection<IdNameContract> GetBehaviors(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorBehaviors";

                Log.Debug("GetDoorBehaviors: '" + address + "'");

                var response = PostUri(creds, address);
                var jsonResp = Serializer.Deserialize<List<IdNameContract>>(response);
                return jsonResp;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Returns DisplayNameContract items rather than IdNameContract, so time zone entries are
        /// shaped differently from the door type and behavior lists.
        /// </summary>
        public ICollection<DisplayNameContract> GetTimeZones(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorTimeZones";

                Log.Debug("GetTimeZones: '" + address + "'");

                var response = PostUri(creds, address);
                var jsonResp = Serializer.Deserialize<List<DisplayNameContract>>(response);
                return jsonResp;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }
        /// <summary>
        /// Returns raw bytes instead of text, so it skips PostUri and calls PostReturnBytes with
        /// the cached credential's username, password, cookies and token.
        /// </summary>
        public Byte[] GetDoorTypeImage(int doorTypeId, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorTypeImage";
                var arguments = string.Empty;

                AddArgument(ref arguments, "id", doorTypeId);

                Log.Debug("GetDoorTypeImage: '" + address + "', '" + arguments + "'");

                // Called before CredentialCache is indexed by creds, the same order GetDoorsStatus
                // uses.
                SetCredentials(creds);

                Credential cred = CredentialCache[creds];

                return PostReturnBytes(address, arguments, cred.Username, cred.Password, cred.Cookies,
                    cred.Token);
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Sends pending configuration to door hardware through the DoorConfigAPI download
        /// endpoints. It is reached from InitiateDoorUpdate when UpdateStatus is set and LockStatus
        /// is not.
        /// </summary>
        private string UpdateDevice(DoorStatusFormData door, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                 Log.Debug(string.Format("UpdateDevice  Door id {0} status : {1}, Name :{2}", door.Id ,door.UpdateStatus, door.Name));
                string address = string.Empty;
                var arguments = string.Empty;

                // A single Id goes to the one-door endpoint. Without an Id, UpdateDirty posts with
                // no arguments to the dirty-doors endpoint, and any other status sends the DoorIds
                // list.
                if (door.Id != null)
                {
                    address = UriBase + "/API/DoorConfigAPI/DownloadChangeForDoor";
                    AddArgument(ref arguments, "doorId", door.Id);
                }
                else
                {
                    if (door.UpdateStatus != UpdateStatus.UpdateDirty)
                    {
                        address = UriBase + "/API/DoorConfigAPI/DownloadChangeForDoors";
                        AddArgument(ref arguments, "doorIds", door.DoorIds);
                    }
                    else
                    {
                        address = UriBase + "/API/DoorConfigAPI/DownloadChangeForDirtyDoors";
                    }
                }

                Log.Debug("InitiateDoorUpdate: '" + address + "', '" + arguments + "'");

                if (!String.IsNullOrEmpty(address))
                {
                    var resp = PostUri(creds, address, arguments);
                    return resp;
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Unlike most methods here, it posts through Post with the explicit credential fields,
        /// unwraps the ExtJs container and returns the items as a new list. A reply without Data or
        /// Items throws inside the try and is logged and rethrown.
        /// </summary>
        public List<DoorStatusContract> GetDoorsStatus(IntellimAccessCredentials creds, DoorSearchQueryString query)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                SetCredentials(creds);

                string address = UriBase + "/API/DoorsAPI/GetDoorSimpleStatusSearch";
                var arguments = string.Empty;

                AddArgument(ref arguments, "start", query.Start);
                AddArgument(ref arguments, "limit", query.Limit);
                // The sort direction is fixed; the query cannot change it.
                AddArgument(ref arguments, "dir", "DESC");
                AddArgument(ref arguments, "search", query.TextSearch);
                AddArgument(ref arguments, "subsearch", query.SubSearch);
                AddArgument(ref arguments, "doorIds", query.DoorIds);

                Log.Debug("GetDoorsStatus: '" + address + "', '" + arguments + "'");
                Credential cred = CredentialCache[creds];
                string outBuff = Post(address, arguments, cred.Username, cred.Password, cred.Cookies, cred.Token);
                var doorResp = Serializer.Deserialize<ExtJsContainer<ExtJsCollection<DoorStatusContract>>>(outBuff);

                return doorResp.Data.Items.ToList();
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;
            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Reads the reader list from the video API with a GET through GetUri, the only GET in this
        /// class.
        /// </summary>
        public List<ReaderContract> GetReaders(IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/VideoAPI/GetReaders";

                Log.Debug("GetReaders: '" + address + "'");

                var response = GetUri(creds, address);
                var jsonResp = Serializer.Deserialize<List<ReaderContract>>(response);
                return jsonResp;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }
        }

        /// <summary>
        /// Deletes a device by serial number, optionally scoped to a customer. The key is sent as
        /// lowercase serialnumber, while GetDoorBySerialNumber sends serialNumber.
        /// </summary>
        public string DeleteDevice(string serialNumber, IntellimAccessCredentials creds, string customerId = null)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    throw new ApiException(-1, "Serial number must be specified");
                }

                var address = UriBase + "/API/DoorsAPI/DeleteDevice";

                Log.Debug("DeleteDevice: '" + address + "'");

                string arguments = string.Empty;
                AddArgument(ref arguments, "serialnumber", serialNumber);
                // customerId is left out entirely when null or empty, rather than sent blank.
                if (!string.IsNullOrEmpty(customerId))
                {
                    AddArgument(ref arguments, "customerId", customerId);
                }
                var response = PostUri(creds, address, arguments);

                return response;
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                throw;

            }
            finally
            {
                LogTiming(startTime);
            }

        }

        /// <summary>
        /// Resolves a serial number to a door id and returns a newly serialized
        /// DoorSerialNumberResponse holding that id and the serial, not the server's own reply.
        /// There is no finally block, so timing is logged by hand on each path.
        /// </summary>
        private string GetDoorBySerialNumber(string serialNumber, IntellimAccessCredentials creds)
        {
            Log.Notes(MethodBase.GetCurrentMethod().Name + "()");

            var startTime = DateTime.UtcNow;
            try
            {
                var address = UriBase + "/API/DoorsAPI/GetDoorSummaryBySerialNumber";
                var arguments = string.Empty;

                AddArgument(ref arguments, "serialNumber", serialNumber);

                Log.Debug("GetDoorBySerialNumber: '" + address + "', '" + arguments + "'");

                var response = PostUri(creds, address, arguments);
                var jsonResponse = Serializer.Deserialize<ExtJsDoorResponse<DoorStatusContract>>(response);
                // Success false means no door matched the serial; this becomes ApiException -1
                // naming the serial.
                if (jsonResponse.Success)
                {
                    var doorNumberResponse = new DoorSerialNumberResponse(jsonResponse.Data.Id,serialNumber);
                    var data = Serializer.Serialize(doorNumberResponse);
                    LogTiming(startTime);
                    return data;
                }

                LogTiming(startTime);
                throw new ApiException(-1, "SerialNumber " + serialNumber + " not found");
            }
            catch (Exception ex)
            {
                Log.Error("Error in " + MethodBase.GetCurrentMethod().Name + "()", ex);
                LogTiming(startTime);
                throw;
            }
       }

        /// <summary>
        /// Any int can be cast to the enum, so values outside the list fall to default. For
        /// example, 5 yields "Unknown error code: 5".
        /// </summary>
        private string GetRequestErrorMessage(int value)
        {
            switch ((DoorRequestErrorId)value)
            {
                case DoorRequestErrorId.DeviceAlreadyInUse:
                    return "Device Already In Use";
                case DoorRequestErrorId.CouldNotCreateDevice:
                    return "Could Not Create Device";
                case DoorRequestErrorId.CouldNotRegisterDevice:
                    return "Could Not Register Device";
                case DoorRequestErrorId.DoorDoesNotExist:
                    return "Door Does Not Exist";
                case DoorRequestErrorId.InvalidDeviceType:
                    return "Invalid Device Type";
                case DoorRequestErrorId.InvalidBehavior:
                    return "Invalid Behavior";
                case DoorRequestErrorId.InvalidDoorType:
                    return "Invalid Door Type";
                case DoorRequestErrorId.InvalidInZone:
                    return "Invalid In Zone";
                case DoorRequestErrorId.InvalidOutZone:
                    return "Invalid Out Zone";
                case DoorRequestErrorId.InvalidReaderMode:
                    return "Invalid Reader Mode";
                case DoorRequestErrorId.InvalidAccess:
                    return "Invalid Access";
                default:
                    return string.Format("Unknown error code: {0}", value);
            }
        }

        /// <summary>
        /// Both cases use the lowercase doorids key. A set Id is sent alone and the DoorIds list is
        /// ignored; otherwise the list is sent.
        /// </summary>
        private void AddDoorIdArgument(ref string arguments, DoorStatusFormData door)
        {
            if (door.Id != null)
            {
               AddArgument(ref arguments, "doorids", door.Id);
            }
            else
            {
               AddArgument(ref arguments, "doorids", door.DoorIds);
            }
        }

        /// <summary>
        /// Relative paths that ModifyLockStatus appends to UriBase, one per lock endpoint.
        /// </summary>
        public static readonly string UNLOCK_DOORS = @"/API/DoorsAPI/UnlockDoors";
        public static readonly string LOCK_DOORS = @"/API/DoorsAPI/LockDoors";
        public static readonly string REVERT_DOORS = @"/API/DoorsAPI/RevertDoors";
    }
}
