// The access-control stand-in's table of paths (see AccessControlServer.cs): each answer is made
// from the state it keeps and from the request, in the form the client reads it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AccessControlServer
{
    public partial class Server
    {
        private readonly Dictionary<string, string> _devices = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> _subscriptions = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> _images = new Dictionary<string, string>();

        /// <summary>
        /// What the virtual buttons pressed so far, in order.
        /// </summary>
        public List<string> ButtonEvents { get; } = new List<string>();

        /// <summary>
        /// The devices subscribed for notifications.
        /// </summary>
        public ICollection<string> Subscriptions
        {
            get { return _subscriptions.Keys; }
        }

        /// <summary>
        /// How many keep-alives each operator sent.
        /// </summary>
        public Dictionary<string, int> KeepAlives { get; } = new Dictionary<string, int>();

        private void AddRoutes()
        {
            _routes["login/login.ashx"] = SignIn;
            _routes["connect/token"] = Token;

            // The web service (002): phones, by registered device.
            _routes["CustomCredential/GetSystemInformation.ashx"] = r => ExtJs(true, State["system"]);
            _routes["CustomCredential/RegisterCustomCredential.ashx"] = Register;
            _routes["CustomCredential/GetDoors.ashx"] = r => ForDevice(r, () => ExtJs(true, Rows("doors")));
            _routes["CustomCredential/RequestAccess.ashx"] = r => ForDevice(r, () => ForDoor(r["doorId"], door => Unlock(door, "true".Equals(r["unlockOnGrant"], StringComparison.OrdinalIgnoreCase))));
            _routes["CustomCredential/GetCustomerLogo.ashx"] = r => _devices.ContainsKey(r["DeviceId"] ?? "") && _devices[r["DeviceId"]] == r["Credential"]
                ? Image((string)State["logo"]) : new Reply(403, "Unknown device or credential");
            _routes["CustomCredential/GetDoorStatus.ashx"] = r => ForDevice(r, () => ForDoor(r["DoorId"], door => ExtJs(true, DoorStatus(door))));
            _routes["CustomCredential/GetVirtualButtons.ashx"] = r => ForDevice(r, () => ExtJs(true, State["virtualButtons"]));
            _routes["CustomCredential/SendVirtualButtonEvent.ashx"] = r => ForDevice(r, () => PressButton(r));
            _routes["API/AnonymousAPI/AddOrUpdateCredential"] = Subscribe;
            _routes["API/AnonymousAPI/RemoveCredential"] = Unsubscribe;

            // Doors
            _routes["API/DoorsAPI/CreateDoor"] = r => SaveDoor(r, null, true);
            _routes["API/DoorsAPI/UpdateDoorConfiguration"] = r => SaveDoor(r, Row("doors", r["id"]), false);
            _routes["API/DoorsAPI/ReplaceDoorDevice"] = r => SaveDoor(r, Row("doors", r["id"]), false);
            _routes["API/DoorsAPI/GetDoorConfiguration"] = r => Reply.Json(DoorConfiguration(Row("doors", r["id"])));
            _routes["API/DoorsAPI/GetDoorSummaryById"] = r => ForDoor(r["id"], door => ExtJs(true, DoorSummary(door)));
            _routes["API/DoorsAPI/GetDoorSummaryBySerialNumber"] = r => Row("doors", r["serialNumber"], "serialNumber") is JObject door
                ? ExtJs(true, DoorSummary(door)) : ExtJs(false, null, "Unknown serial number " + r["serialNumber"]);
            _routes["API/DoorConfigAPI/DownloadChangeForDoor"] = r => Download(Ids(r, "doorId"));
            _routes["API/DoorConfigAPI/DownloadChangeForDoors"] = r => Download(Ids(r, "doorIds"));
            _routes["API/DoorConfigAPI/DownloadChangeForDirtyDoors"] = r => Download(Rows("doors", d => (bool?)d["needsUpdate"] == true).Select(d => (string)d["id"]).ToList());
            _routes["API/PeopleAPI/RequestAccess"] = RequestAccess;
            _routes["API/DoorsAPI/UnlockDoors"] = r => SetLocks(r, false, false);
            _routes["API/DoorsAPI/LockDoors"] = r => SetLocks(r, true, "true".Equals(r["lockdown"], StringComparison.OrdinalIgnoreCase));
            _routes["API/DoorsAPI/RevertDoors"] = r => SetLocks(r, true, false);
            _routes["API/DoorsAPI/GetEventsForDoor"] = r => ExtJs(true, Page(Rows("events", e => (string)e["doorId"] == r["doorId"]), r, "id"));
            _routes["API/DoorsAPI/List"] = r => ExtJs(true, Page(Rows("doors").Select(d => new JObject { ["id"] = d["id"], ["name"] = d["name"] }), r));
            _routes["API/DoorsAPI/EnergizeInputOutputs"] = r => SetOutputs(r, true);
            _routes["API/DoorsAPI/DeenergizeInputOutputs"] = r => SetOutputs(r, false);
            _routes["API/DoorsAPI/ModifyCardAccess"] = ModifyCardAccess;
            _routes["API/DoorsAPI/GetDoorTypes"] = r => Reply.Json(Rows("doorTypes"));
            _routes["API/DoorsAPI/GetDoorBehaviors"] = r => Reply.Json(Rows("behaviors"));
            _routes["API/DoorsAPI/GetDoorTimeZones"] = r => Reply.Json(Rows("timeZones"));
            _routes["API/DoorsAPI/GetDoorTypeImage"] = r => Row("doorTypes", r["id"]) is JObject type ? Image((string)type["image"]) : new Reply(404, "404 - Not Found: door type " + r["id"]);
            _routes["API/DoorsAPI/GetDoorSimpleStatusSearch"] = r => ExtJs(true, Page(Rows("doors", Among(r, "doorIds")).Select(DoorStatus), r, "door"));
            _routes["API/VideoAPI/GetReaders"] = r => Reply.Json(new JArray(Rows("readers").Select(Reader)));
            _routes["API/DoorsAPI/DeleteDevice"] = r =>
            {
                if (!(Row("doors", r["serialnumber"], "serialNumber") is JObject door))
                    return ExtJs(false, null, "Unknown serial number " + r["serialnumber"]);
                Rows("readers", reader => (string)reader["doorId"] == (string)door["id"]).ToList().ForEach(reader => reader.Remove());
                return Removed(door);
            };
            _routes["API/DoorBehaviorsAPI/GetDoorsInBehavior"] = r => ExtJs(true, Page(Rows("doors", d => (string)d["behaviorId"] == r["id"]).Select(d => new JObject { ["id"] = d["id"] }), r, "id"));

            // People and users
            _routes["API/PeopleAPI/Create"] = r => Xml(CreatePerson((JObject)Camel(r.Json)));
            _routes["API/PeopleAPI/List"] = r => Xml(new JObject { ["success"] = true, ["data"] = Page(Rows("people").Select(PersonSummary), r, "lastName") });
            _routes["API/PeopleAPI/UpdateUsingJson"] = r => UpdatePerson((JObject)Camel(r.Json));
            _routes["API/PeopleAPI/DeletePerson"] = r => ForPerson(r, person => { Rows("groups", g => true).ToList().ForEach(g => Members(g).Where(m => (string)m == (string)person["id"]).ToList().ForEach(m => m.Remove())); return Removed(person); });
            _routes["API/PeopleAPI/SuspendPerson"] = r => ForPerson(r, person => { person["suspended"] = true; return ExtJs(true, new JObject { ["id"] = person["id"], ["suspended"] = true }); });
            _routes["API/PeopleAPI/GetPersonDetails"] = r => ForPerson(r, Xml);
            _routes["API/PeopleAPI/GetGroupsPersonIn"] = r => Xml(new JObject { ["success"] = true, ["data"] = Page(Rows("groups", g => Members(g).Any(m => (string)m == r["personId"])).Select(Membership), r) });
            _routes["API/PeopleAPI/GetGroupsPersonNotIn"] = r => Xml(new JObject { ["success"] = true, ["data"] = Page(Rows("groups", g => !Members(g).Any(m => (string)m == r["personId"])).Select(Membership), r) });
            _routes["API/UserImageAPI/Get"] = r => _images.TryGetValue(r["userId"] + "/" + r["imageNumber"], out string image)
                ? new Reply(Convert.FromBase64String(image), "image/jpeg") : new Reply(404, "404 - Not Found: no image " + r["imageNumber"] + " for person " + r["userId"]);
            _routes["API/BulkInsert"] = BulkInsert;
            _routes["API/SystemSettingsAPI/GetDisableAPIImageUpload"] = r => Xml(new JObject { ["success"] = "true", ["data"] = ((bool)State["settings"]["disableAPIImageUpload"]).ToString().ToLowerInvariant() });
            _routes["API/PeopleAPI/SetPersonImage"] = SetPersonImage;
            _routes["API/PeopleAPI/CreateUser"] = r => AsAdministrator(r, () => CreateUser((JObject)Camel(r.Json)));
            _routes["API/PeopleAPI/GetCustomerUsers"] = r => Xml(new JArray(Rows("operators", o => (string)o["customerId"] == r["customerId"])
                .Select(o => new JObject { ["id"] = o["id"], ["firstName"] = o["firstName"], ["lastName"] = o["lastName"], ["username"] = o["username"] })));
            _routes["API/PeopleAPI/GetPersonIdAndRole"] = r => Xml(new JObject { ["id"] = r.Operator["id"], ["role"] = r.Operator["role"], ["isIntegrator"] = false });

            // Customers
            _routes["API/PeopleAPI/CreateCustomer"] = r => AsAdministrator(r, () => CreateCustomer((JObject)Camel(r.Json)));
            _routes["API/PeopleAPI/DeleteCustomer"] = r => AsAdministrator(r, () => Row("customers", r["CustomerId"], "customerId") is JObject customer
                ? Removed(customer) : ExtJs(false, null, "Unknown customer " + r["CustomerId"]));
            _routes["API/PeopleAPI/GetCustomersForUser"] = r => ExtJs(true, new JArray(Customers(r.Operator).Select(c => new JObject { ["customerId"] = c["customerId"], ["customerName"] = c["customerName"] })));
            _routes["API/PeopleAPI/GetCustomerDetails"] = r => Customers(r.Operator).FirstOrDefault(c => (string)c["customerId"] == r["CustomerId"]) is JObject customer
                ? ExtJs(true, customer) : ExtJs(false, null, "Unknown customer " + r["CustomerId"]);
            _routes["API/UserImageAPI/GetCustomerLogo"] = r => Image((string)State["logo"]);

            // Groups
            _routes["API/PeopleGroupAPI/Create"] = r => SaveGroup((JObject)Camel(r.Json), true);
            _routes["API/PeopleGroupAPI/Update"] = r => SaveGroup((JObject)Camel(r.Json), false);
            _routes["API/PeopleGroupAPI/List"] = r => ExtJs(true, Page(Rows("groups").Select(Membership), r));
            _routes["API/PeopleGroupAPI/DeleteGroup"] = r => ForGroup(r, Removed);
            _routes["API/PeopleGroupAPI/GetDetails"] = r => ForGroup(r, group => ExtJs(true, GroupModel(group)));
            _routes["API/PeopleGroupAPI/GetDetailsByExternalId"] = r => ForGroup(r, group => ExtJs(true, GroupModel(group)));
            _routes["API/PeopleGroupAPI/GetPeopleInGroup"] = r => ForGroup(r, group => ExtJs(true, Page(Rows("people", p => Members(group).Any(m => (string)m == (string)p["id"])).Select(PersonSummary), r, "lastName")));
            _routes["API/PeopleGroupAPI/GetPeopleNotInGroup"] = r => ForGroup(r, group => ExtJs(true, Page(Rows("people", p => !Members(group).Any(m => (string)m == (string)p["id"])).Select(PersonSummary), r, "lastName")));

            // Events, alarms, notifications and e-mail
            _routes["API/EventsAPI/GenerateEvent"] = r => ExtJs(true, new JObject { ["eventId"] = NewEvent(Fields(r, "category", "manufacturer", "author", "action", "reason", "result", "device", "siteCode", "cardCode", "doorId", "credentialId", "systemZoneId"), r["createdUTC"])["id"] });
            _routes["API/EventsAPI/RaiseAlarm"] = r => Row("events", r["eventId"]) is JObject e
                ? ExtJs(true, Merge(e, new JObject { ["severity"] = int.Parse(r["severity"]), ["isAlarm"] = true })) : ExtJs(false, null, "Unknown event " + r["eventId"]);
            _routes["API/EventsAPI/GetEvents"] = r => DateTime.TryParse(r["latestPersistedUtc"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime from)
                ? ExtJs(true, Since(r, e => (DateTime)e["createdUTC"] >= from)) : ExtJs(true, Since(r, e => true));
            _routes["API/EventsAPI/GetEventsSinceId"] = r => ExtJs(true, Since(r, e => true));
            _routes["API/EventsAPI/GetEventsSummarySinceId"] = r => ExtJs(true, Since(r, e => (int)e["severity"] >= int.Parse(r["minAlarmValue"] ?? "0")));
            _routes["API/EventsAPI/GetEventHistory"] = EventHistory;
            _routes["API/EventsAPI/KeepAlive"] = r => { KeepAlives[(string)r.Operator["username"]] = KeepAlives.TryGetValue((string)r.Operator["username"], out int n) ? n + 1 : 1; return ExtJs(true, new JObject { ["serverTimeUtc"] = DateTime.UtcNow }); };
            _routes["API/EventsAPI/GetEventReasons"] = r => ExtJs(true, Rows("eventReasons"));
            _routes["API/EventsAPI/GetEventAlarmLevels"] = r => ExtJs(true, Rows("alarmLevels"));
            _routes["API/EventsAPI/Notification"] = Notify;
            _routes["API/EventsAPI/SendEmail"] = SendEmail;
            _routes["API/EventsAPI/SendEmailTemplate"] = SendEmailTemplate;

            // Zones
            _routes["API/ZonesAPI/List"] = r => ExtJs(true, Page(Rows("zones"), r));
            _routes["API/ZonesAPI/GetDoorsForZone"] = r => Row("zones", r["id"]) is JObject zone
                ? ExtJs(true, Merge((JObject)zone.DeepClone(), new JObject { ["doors"] = new JArray(Rows("doors", d => (string)d["inZoneId"] == r["id"] || (string)d["outZoneId"] == r["id"]).Select(d => new JObject { ["id"] = d["id"] })) }))
                : ExtJs(false, null, "Unknown zone " + r["id"]);
            _routes["API/ZonesAPI/SetScope"] = r => Row("zones", r["id"]) is JObject zone && OperatorZones(r.Operator).Contains(zone)
                ? ExtJs(true, Merge(r.Operator, new JObject { ["scopeZoneId"] = zone["id"] })["scopeZoneId"]) : ExtJs(false, null, "Zone " + r["id"] + " is out of reach");
            _routes["API/ZonesAPI/GetScope"] = r => ExtJs(true, Row("zones", (string)r.Operator["scopeZoneId"] ?? (string)r.Operator["zoneId"]));
            _routes["API/ZonesAPI/LookupOperatorZones"] = r => ExtJs(true, new JArray(OperatorZones(r.Operator)));

            // Plugin storage, peripherals, system settings
            _routes["API/PrivilegesAPI/SetPluginStorage"] = r => ExtJs(true, Merge(Storage(r["plugintype"]), new JObject { [r["key"]] = r["value"] }));
            _routes["API/PrivilegesAPI/GetPluginStorage"] = r => ExtJs(true, Storage(r["key"]));
            _routes["API/PrivilegesAPI/GetAllPrivilegeDevices"] = r => ExtJs(true, Rows("privilegeDevices"));
            _routes["API/SystemSettingsAPI/GetRefreshRates"] = r => Xml(State["system"]["refreshRates"]);
            _routes["API/SystemSettingsAPI/GetSystemInformation"] = r => Xml(Merge(new JObject { ["id"] = r.Operator["id"], ["role"] = r.Operator["role"] }, (JObject)State["system"]));
            _routes["API/SystemSettingsAPI/GetProductVersion"] = r => Xml(new JObject { ["success"] = "true", ["data"] = State["system"]["version"] });
            _routes["systemsettings/getsiteid.ashx"] = r => new Reply(200, (string)State["system"]["systemId"]);

            // Video
            _routes["API/VideoAPI/GetCameras"] = r => ExtJs(true, Page(Cameras(r), r));
            _routes["API/VideoAPI/GetVideoSystems"] = r => ExtJs(true, Page(Rows("videoSystems", Among(r, "ids")), r));
            _routes["API/VideoAPI/CreateVideoSystem"] = r => SaveVideoSystem(r, null);
            _routes["API/VideoAPI/UpdateVideoSystem"] = r => SaveVideoSystem(r, Row("videoSystems", r["id"]));
            _routes["API/VideoAPI/DeleteVideoSystem"] = r => Row("videoSystems", r["id"]) is JObject system
                ? Xml(new JObject { ["applianceId"] = Drop(system)["id"] }) : Xml(new JObject { ["applianceId"] = -100 });
            _routes["API/VideoAPI/CreateCameraAssociation"] = LinkCamera;
            _routes["API/VideoAPI/DeleteCameraAssociation"] = r => Row("cameraLinks", r["id"]) is JObject link
                ? Xml(new JObject { ["id"] = Drop(link)["id"] }) : Xml(new JObject { ["id"] = -103 });
            _routes["API/VideoAPI/GetVideoSystemTypes"] = r => Xml(Rows("videoSystemTypes"));
        }

        private static JObject Merge(JObject target, JObject values)
        {
            target.Merge(values, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            return target;
        }

        private static JObject Drop(JObject row)
        {
            row.Remove();
            return row;
        }

        private static Reply Removed(JObject row)
        {
            return ExtJs(true, new JObject { ["id"] = Drop(row)["id"], ["removed"] = true });
        }

        private static Reply AsAdministrator(Request r, Func<Reply> answer)
        {
            return (string)r.Operator["role"] == "Administrator" ? answer() : new Reply(403, "Access is denied: " + r.Operator["username"] + " is no administrator");
        }

        #region Phones (002)

        private Reply ForDevice(Request r, Func<Reply> answer)
        {
            string credential;
            if (!_devices.TryGetValue(r["DeviceId"] ?? "", out credential) || credential != r["Credential"])
                return ExtJs(false, null, "Unknown device or credential");
            return answer();
        }

        private Reply Register(Request r)
        {
            if (string.IsNullOrEmpty(r["DeviceId"]) || string.IsNullOrEmpty(r["TempCredential"]))
                return ExtJs(false, null, "DeviceId and TempCredential are required");
            if (!"mobile".Equals(r["CredentialType"], StringComparison.OrdinalIgnoreCase))
                return ExtJs(false, null, "Unsupported credential type " + r["CredentialType"]);
            _devices[r["DeviceId"]] = r["TempCredential"];
            return ExtJs(true, new JObject { ["deviceId"] = r["DeviceId"], ["registered"] = true });
        }

        private Reply PressButton(Request r)
        {
            JToken button = State["virtualButtons"].FirstOrDefault(b => (string)b["id"] == r["vbid"]);
            if (button == null)
                return ExtJs(false, null, "Unknown virtual button " + r["vbid"]);
            ButtonEvents.Add((string)button["name"]);
            return ExtJs(true, new JObject { ["buttonId"] = button["id"], ["name"] = button["name"] });
        }

        /// <summary>
        /// The body names a person by username and password, and the device that gets their
        /// notifications.
        /// </summary>
        private Reply Subscribe(Request r)
        {
            JObject person = Operator(r["Username"], r["Password"]);
            if (person == null)
                return ExtJs(false, null, "Invalid username or password");
            if (string.IsNullOrEmpty(r["DeviceId"]))
                return ExtJs(false, null, "DeviceId is required");
            _subscriptions[r["DeviceId"]] = new JObject { ["deviceId"] = r["DeviceId"], ["deviceToken"] = r["DeviceToken"], ["personId"] = person["id"], ["applicationId"] = r["ApplicationId"] };
            return ExtJs(true, _subscriptions[r["DeviceId"]]);
        }

        private Reply Unsubscribe(Request r)
        {
            if (Operator(r["Username"], r["Password"]) == null)
                return ExtJs(false, null, "Invalid username or password");
            if (!_subscriptions.Remove(r["DeviceId"] ?? ""))
                return ExtJs(false, null, "No credential for device " + r["DeviceId"]);
            return ExtJs(true, new JObject { ["deviceId"] = r["DeviceId"], ["removed"] = true });
        }

        #endregion

        #region Doors

        private Reply ForDoor(string id, Func<JObject, Reply> answer)
        {
            JObject door = Row("doors", id);
            return door == null ? ExtJs(false, null, "Unknown door " + id) : answer(door);
        }

        private static bool Given(Request r, string name)
        {
            return !string.IsNullOrEmpty(r[name]) && r[name] != "0";
        }

        /// <summary>
        /// Creates, configures or re-equips a door. A refusal is a negative DoorId: -100 serial
        /// number in use, -101 no name or serial number, -103 no such door, -104 unknown device
        /// type, -105 behaviour, -106 door type, -107 and -108 zones.
        /// </summary>
        private Reply SaveDoor(Request r, JObject door, bool create)
        {
            int error = !create && door == null ? -103
                : create && (!Given(r, "name") || !Given(r, "serialNumber")) ? -101
                : Given(r, "serialNumber") && Rows("doors", d => (string)d["serialNumber"] == r["serialNumber"] && d != door).Any() ? -100
                : Given(r, "deviceType") && Row("deviceTypes", r["deviceType"], "name") == null ? -104
                : Given(r, "behaviorId") && Row("behaviors", r["behaviorId"]) == null ? -105
                : Given(r, "doorTypeId") && Row("doorTypes", r["doorTypeId"]) == null ? -106
                : Given(r, "inZoneId") && Row("zones", r["inZoneId"]) == null ? -107
                : Given(r, "outZoneId") && Row("zones", r["outZoneId"]) == null ? -108 : 0;
            if (error != 0)
                return Reply.Json(new JObject { ["doorId"] = error });
            if (create)
            {
                door = Add("doors", new JObject { ["isLocked"] = true, ["isLockdown"] = false, ["doorStatus"] = "Closed", ["allowedDistance"] = 10.0, ["outputs"] = new JObject(), ["blockedCards"] = new JArray() });
                Add("readers", new JObject { ["name"] = r["name"] + " In", ["doorId"] = door["id"] });
            }
            // What is sent is kept, a blank too; a 0 id is the form's way of giving none.
            string[] names = { "name", "deviceType", "serialNumber", "dateCode", "ipAddress", "port", "doorTypeId", "behaviorId", "timeZoneId", "inZoneId", "outZoneId", "reader2Mode", "latitude", "longitude" };
            Merge(door, Fields(r, names.Where(n => !n.EndsWith("Id") || r[n] != "0").ToArray()));
            door["needsUpdate"] = true;
            return Reply.Json(new JObject { ["doorId"] = door["id"] });
        }

        private JObject DoorConfiguration(JObject door)
        {
            if (door == null)
                return new JObject { ["id"] = -103 };
            JObject configuration = (JObject)door.DeepClone();
            configuration["doorTypeName"] = Row("doorTypes", (string)door["doorTypeId"])?["name"];
            configuration["behaviorName"] = Row("behaviors", (string)door["behaviorId"])?["name"];
            configuration["timeZoneName"] = Row("timeZones", (string)door["timeZoneId"])?["name"];
            configuration["inZoneName"] = Row("zones", (string)door["inZoneId"])?["name"];
            configuration["outZoneName"] = Row("zones", (string)door["outZoneId"])?["name"];
            return configuration;
        }

        private static JObject DoorSummary(JObject door)
        {
            return Merge((JObject)door.DeepClone(), new JObject { ["doorName"] = door["name"], ["address"] = door["ipAddress"], ["isOnline"] = true });
        }

        private static JObject DoorStatus(JObject door)
        {
            return new JObject
            {
                ["id"] = door["id"],
                ["door"] = door["name"],
                ["controllerStatus"] = "Online",
                ["lockStatus"] = (bool)door["isLocked"] ? "true" : "false",
                ["doorStatus"] = door["doorStatus"],
                ["inZoneId"] = door["inZoneId"],
                ["outZoneId"] = door["outZoneId"]
            };
        }

        private JObject Reader(JToken reader)
        {
            return new JObject
            {
                ["id"] = reader["id"],
                ["name"] = reader["name"],
                ["doorId"] = reader["doorId"],
                ["doorName"] = Row("doors", (string)reader["doorId"])?["name"],
                ["cameraId"] = Rows("cameraLinks", l => (string)l["readerId"] == (string)reader["id"]).Select(l => l["cameraId"]).FirstOrDefault()
            };
        }

        /// <summary>
        /// The doors the request names by id, or null when it names none or one that is unknown.
        /// </summary>
        private List<JObject> Doors(Request r)
        {
            List<JObject> doors = Ids(r, "doorIds").Select(id => Row("doors", id)).ToList();
            return doors.Count == 0 || doors.Contains(null) ? null : doors;
        }

        private Reply Download(List<string> ids)
        {
            List<JObject> doors = ids.Select(id => Row("doors", id)).ToList();
            if (doors.Contains(null))
                return ExtJs(false, null, "Unknown door among " + string.Join(",", ids));
            doors.ForEach(d => d["needsUpdate"] = false);
            return ExtJs(true, new JObject { ["downloaded"] = new JArray(ids.Select(int.Parse)) });
        }

        private Reply Unlock(JObject door, bool unlock)
        {
            if (unlock && (bool)door["isLockdown"])
                return ExtJs(false, null, door["name"] + " is in lockdown");
            if (unlock)
                door["isLocked"] = false;
            return ExtJs(true, new JObject { ["doorId"] = door["id"], ["granted"] = true, ["unlocked"] = unlock });
        }

        /// <summary>
        /// Unlock, lock (with lockdown) or revert to the schedule, which keeps a door locked. A door
        /// in lockdown unlocks only with lockdownBypass.
        /// </summary>
        private Reply SetLocks(Request r, bool locked, bool lockdown)
        {
            List<JObject> doors = Doors(r);
            if (doors == null)
                return ExtJs(false, null, "Unknown door among " + r["doorIds"]);
            JObject blocked = doors.FirstOrDefault(d => !locked && (bool)d["isLockdown"] && !"true".Equals(r["lockdownBypass"], StringComparison.OrdinalIgnoreCase));
            if (blocked != null)
                return ExtJs(false, null, blocked["name"] + " is in lockdown");
            doors.ForEach(d => Merge(d, new JObject { ["isLocked"] = locked, ["isLockdown"] = lockdown }));
            return ExtJs(true, new JArray(doors.Select(DoorStatus)));
        }

        private Reply SetOutputs(Request r, bool energized)
        {
            List<JObject> doors = Doors(r);
            if (doors == null)
                return ExtJs(false, null, "Unknown door among " + r["doorIds"]);
            List<string> outputs = Ids(r, "ioNames").Concat(Ids(r, "ioIds")).ToList();
            doors.ForEach(d => outputs.ForEach(o => d["outputs"][o] = energized));
            return ExtJs(true, new JArray(doors.Select(d => new JObject { ["id"] = d["id"], ["outputs"] = d["outputs"] })));
        }

        private Reply ModifyCardAccess(Request r)
        {
            List<JObject> doors = Doors(r);
            if (doors == null)
                return ExtJs(false, null, "Unknown door among " + r["doorIds"]);
            string card = r["siteCode"] + ":" + r["cardCode"];
            bool prevent = "true".Equals(r["preventAccess"], StringComparison.OrdinalIgnoreCase);
            foreach (JObject door in doors)
            {
                JArray blocked = (JArray)door["blockedCards"];
                blocked.Where(c => (string)c == card).ToList().ForEach(c => c.Remove());
                if (prevent)
                    blocked.Add(card);
            }
            return ExtJs(true, new JObject { ["card"] = card, ["preventAccess"] = prevent });
        }

        /// <summary>
        /// Access by card: granted to a person holding that card who is not suspended, at a door
        /// that does not block it; unlocks the door when asked. Each request is logged as an event.
        /// </summary>
        private Reply RequestAccess(Request r)
        {
            JObject door = Row("doors", r["doorId"]);
            if (door == null)
                return ExtJs(false, null, "Unknown door " + r["doorId"]);
            JObject person = Rows("people").Cast<JObject>().FirstOrDefault(p => HoldsCard(p, r["siteCode"], r["cardCode"]));
            bool granted = person != null && person["suspended"] == null && !door["blockedCards"].Any(c => (string)c == r["siteCode"] + ":" + r["cardCode"]);
            NewEvent(new JObject { ["category"] = "Access", ["reason"] = granted ? "Access Granted" : "Access Denied", ["doorId"] = r["doorId"], ["personId"] = person?["id"], ["siteCode"] = r["siteCode"], ["cardCode"] = r["cardCode"] }, null);
            if (!granted)
                return ExtJs(false, new JObject { ["granted"] = false }, "Access denied");
            return Unlock(door, "true".Equals(r["unlockOnGrant"], StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region People, groups, users and customers

        private static bool HoldsCard(JObject person, string siteCode, string cardCode)
        {
            return new[] { person["badgeInfo"] }.Concat(person["wiegandCredentials"] ?? new JArray()).Where(c => c != null && c.Type == JTokenType.Object)
                .Any(c => (string)c["siteCode"] == siteCode && ((string)c["cardIssueCode"] == cardCode || (string)c["cardCode"] == cardCode));
        }

        private JObject FindPerson(Request r)
        {
            return Given(r, "id") ? Row("people", r["id"])
                : Given(r, "extId") ? Row("people", r["extId"], "externalId")
                : !string.IsNullOrEmpty(r["emailAddress"]) ? Rows("people").Cast<JObject>().FirstOrDefault(p => (string)p["contactInfo"]?["primaryEmail"] == r["emailAddress"])
                : Rows("people").Cast<JObject>().FirstOrDefault(p => HoldsCard(p, r["siteCode"], r["cardCode"]));
        }

        private Reply ForPerson(Request r, Func<JObject, Reply> answer)
        {
            JObject person = FindPerson(r);
            return person == null ? ExtJs(false, null, "No such person") : answer(person);
        }

        private static JObject PersonSummary(JToken person)
        {
            return new JObject
            {
                ["id"] = person["id"],
                ["externalId"] = person["externalId"],
                ["firstName"] = person["personalInfo"]?["firstName"],
                ["middleInitial"] = person["personalInfo"]?["middleInitial"],
                ["lastName"] = person["personalInfo"]?["lastName"],
                ["employeeId"] = person["personalInfo"]?["employeeId"],
                ["username"] = person["roleInfo"]?["username"],
                ["userRole"] = person["roleInfo"]?["role"],
                ["cardNumber"] = person["badgeInfo"]?["cardIssueCode"],
                ["cardStatus"] = person["suspended"] == null ? "Active" : "Suspended",
                ["isCredentialHolder"] = (bool?)person["isCredentialHolder"] ?? false
            };
        }

        /// <summary>
        /// A person needs a last name and an external id no one else has; the groups named in its
        /// group info take it in.
        /// </summary>
        private JObject CreatePerson(JObject person)
        {
            string refusal = Refusal(person);
            if (refusal != null)
                return new JObject { ["success"] = false, ["recordId"] = 0, ["errorMsg"] = refusal };
            Add("people", person);
            SetGroups(person);
            return new JObject { ["success"] = true, ["recordId"] = person["id"], ["errorMsg"] = "" };
        }

        private string Refusal(JObject person)
        {
            return string.IsNullOrEmpty((string)person["personalInfo"]?["lastName"]) ? "A last name is required"
                : !string.IsNullOrEmpty((string)person["externalId"]) && Row("people", (string)person["externalId"], "externalId") != null ? "External id " + person["externalId"] + " is in use" : null;
        }

        /// <summary>
        /// Lays the update over the stored person; a password of "xxxx" leaves the password alone.
        /// </summary>
        private Reply UpdatePerson(JObject update)
        {
            JObject person = Row("people", (string)update["id"]);
            if (person == null)
                return ExtJs(false, null, "No such person " + update["id"]);
            if ((string)update["roleInfo"]?["password"] == "xxxx")
                ((JObject)update["roleInfo"]).Remove("password");
            Merge(person, update);
            SetGroups(person);
            return ExtJs(true, PersonSummary(person));
        }

        private void SetGroups(JObject person)
        {
            foreach (JToken id in person["groupInfo"]?["groupsToAdd"] ?? new JArray())
                if (Row("groups", (string)id) is JObject group && !Members(group).Any(m => (string)m == (string)person["id"]))
                    Members(group).Add(person["id"]);
            foreach (JToken id in person["groupInfo"]?["groupsToRemove"] ?? new JArray())
                if (Row("groups", (string)id) is JObject group)
                    Members(group).Where(m => (string)m == (string)person["id"]).ToList().ForEach(m => m.Remove());
        }

        private Reply SetPersonImage(Request r)
        {
            if (Row("people", r["Id"]) == null)
                return ExtJs(false, null, "No such person " + r["Id"]);
            Convert.FromBase64String(r["Image"]);
            _images[r["Id"] + "/" + r["ImageNumber"]] = r["Image"];
            return ExtJs(true, new JObject { ["id"] = int.Parse(r["Id"]), ["imageNumber"] = int.Parse(r["ImageNumber"]) });
        }

        /// <summary>
        /// People in bulk: each as CreatePerson takes it, joining the groups it names (made when
        /// missing); with ValidateOnly each is only checked.
        /// </summary>
        private Reply BulkInsert(Request r)
        {
            JArray errors = new JArray();
            int inserted = 0;
            foreach (JObject row in Camel(r.Json["Data"] ?? new JArray()).Cast<JObject>())
            {
                JObject person = new JObject
                {
                    ["externalId"] = row["externalId"],
                    ["personalInfo"] = new JObject { ["firstName"] = row["firstName"], ["lastName"] = row["lastName"], ["employeeId"] = row["employeeId"], ["department"] = row["department"], ["title"] = row["title"] },
                    ["contactInfo"] = new JObject { ["primaryEmail"] = row["primaryEmail"], ["company"] = row["company"] },
                    ["wiegandCredentials"] = row["wiegandCredentials"] ?? new JArray()
                };
                string refusal = Refusal(person);
                if (refusal != null)
                {
                    errors.Add(row["externalId"] + ": " + refusal);
                    continue;
                }
                inserted++;
                if ("true".Equals(r["ValidateOnly"], StringComparison.OrdinalIgnoreCase))
                    continue;
                person["groupInfo"] = new JObject { ["groupsToAdd"] = new JArray((row["groupNames"] ?? new JArray()).Select(n => (Row("groups", (string)n, "name") ?? Add("groups", new JObject { ["name"] = n, ["members"] = new JArray() }))["id"])) };
                CreatePerson(person);
            }
            return ExtJs(errors.Count == 0, new JObject { ["inserted"] = inserted, ["errors"] = errors });
        }

        private JArray Members(JObject group)
        {
            return (JArray)(group["members"] ?? (group["members"] = new JArray()));
        }

        private static JObject Membership(JToken group)
        {
            return new JObject { ["id"] = group["id"], ["name"] = group["name"], ["externalId"] = group["externalId"] };
        }

        private JObject GroupModel(JObject group)
        {
            return Merge(Membership(group), new JObject
            {
                ["zoneId"] = group["zoneId"],
                ["peopleInGroup"] = Members(group).DeepClone(),
                ["peopleExtIdInGroup"] = new JArray(Members(group).Select(m => Row("people", (string)m)?["externalId"]).Where(e => e != null && e.Type != JTokenType.Null))
            });
        }

        private Reply ForGroup(Request r, Func<JObject, Reply> answer)
        {
            JObject group = Given(r, "id") ? Row("groups", r["id"]) : !string.IsNullOrEmpty(r["name"]) ? Row("groups", r["name"], "name") : Row("groups", r["externalId"], "externalId");
            return group == null ? ExtJs(false, null, "No such group") : answer(group);
        }

        /// <summary>
        /// Creates a group (its name unused) or updates one by id, taking in and letting go the
        /// people it lists by id or external id.
        /// </summary>
        private Reply SaveGroup(JObject model, bool create)
        {
            JObject group = create ? null : Row("groups", (string)model["id"]);
            if (!create && group == null)
                return ExtJs(false, null, "No such group " + model["id"]);
            if (string.IsNullOrEmpty((string)model["name"]) || Rows("groups", g => (string)g["name"] == (string)model["name"] && g != group).Any())
                return ExtJs(false, null, "Group name '" + model["name"] + "' is missing or in use");
            if (create)
                group = Add("groups", new JObject { ["members"] = new JArray() });
            Merge(group, new JObject { ["name"] = model["name"], ["externalId"] = model["externalId"], ["zoneId"] = model["zoneId"] });
            Func<string, string, IEnumerable<string>> people = (ids, extIds) => (model[ids] ?? new JArray()).Select(id => (string)id)
                .Concat((model[extIds] ?? new JArray()).Select(e => (string)Row("people", (string)e, "externalId")?["id"])).Where(id => Row("people", id) != null);
            foreach (string id in people("peopleInGroup", "peopleExtIdInGroup").Where(id => !Members(group).Any(m => (string)m == id)).ToList())
                Members(group).Add(int.Parse(id));
            foreach (string id in people("peopleNotInGroup", "peopleExtIdNotInGroup"))
                Members(group).Where(m => (string)m == id).ToList().ForEach(m => m.Remove());
            return ExtJs(true, GroupModel(group));
        }

        private Reply CreateUser(JObject user)
        {
            string username = (string)user["roleInfo"]?["username"];
            if (string.IsNullOrEmpty(username) || Row("operators", username, "username") != null)
                return ExtJs(false, null, "Username '" + username + "' is missing or in use");
            if (string.IsNullOrEmpty((string)user["roleInfo"]["password"]) || (string)user["roleInfo"]["password"] != (string)user["roleInfo"]["passwordConfirm"])
                return ExtJs(false, null, "The password and its confirmation differ");
            JObject created = Add("operators", new JObject
            {
                ["username"] = username,
                ["password"] = user["roleInfo"]["password"],
                ["role"] = "Operator",
                ["firstName"] = user["personalInfo"]?["firstName"],
                ["lastName"] = user["personalInfo"]?["lastName"],
                ["customerId"] = user["customerId"],
                ["zoneId"] = Row("customers", (string)user["customerId"], "customerId")?["zoneId"]
            });
            return ExtJs(true, new JObject { ["id"] = created["id"], ["username"] = username });
        }

        private Reply CreateCustomer(JObject customer)
        {
            if (string.IsNullOrEmpty((string)customer["customerId"]) || Row("customers", (string)customer["customerId"], "customerId") != null)
                return ExtJs(false, null, "Customer id '" + customer["customerId"] + "' is missing or in use");
            if (Row("zones", (string)customer["zoneId"]) == null)
                customer["zoneId"] = Add("zones", new JObject { ["name"] = customer["customerName"], ["parentZoneId"] = 1 })["id"];
            Rows("customers").Add(customer);
            return ExtJs(true, customer);
        }

        private IEnumerable<JObject> Customers(JObject person)
        {
            return Rows("customers", c => (string)person["role"] == "Administrator" || (string)c["customerId"] == (string)person["customerId"]);
        }

        /// <summary>
        /// An administrator reaches every zone; anyone else their own zone and those below it.
        /// </summary>
        private List<JObject> OperatorZones(JObject person)
        {
            List<JObject> zones = Rows("zones", z => (string)person["role"] == "Administrator" || (string)z["id"] == (string)person["zoneId"]).ToList();
            for (int i = 0; i < zones.Count; i++)
                zones.AddRange(Rows("zones", z => (string)z["parentZoneId"] == (string)zones[i]["id"] && !zones.Contains(z)));
            return zones;
        }

        #endregion

        #region Events and e-mail

        private JObject NewEvent(JObject fields, string createdUtc)
        {
            DateTime created = DateTime.TryParse(createdUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out created) ? created : DateTime.UtcNow;
            return Add("events", Merge(fields, new JObject { ["createdUTC"] = created, ["severity"] = 0, ["isAlarm"] = false }));
        }

        /// <summary>
        /// Events after lastEventId that pass the filter, oldest first, at most "limit" of them.
        /// </summary>
        private JObject Since(Request r, Func<JObject, bool> where)
        {
            int last = int.Parse(r["lastEventId"] ?? "0"), limit = int.TryParse(r["limit"], out limit) && limit > 0 ? limit : int.MaxValue;
            List<JObject> events = Rows("events", e => (int)e["id"] > last && where(e)).ToList();
            return Collection(events.Take(limit), events.Count);
        }

        private Reply EventHistory(Request r)
        {
            DateTime from, to;
            bool hasFrom = DateTime.TryParse(r["startTimeUTC"], out from), hasTo = DateTime.TryParse(r["endTimeUTC"], out to);
            Func<JObject, bool> doors = Among(r, "doorIds", "doorId"), people = Among(r, "personIds", "personId");
            List<string> reasons = Ids(r, "reasonIds").Select(id => (string)Row("eventReasons", id)?["name"]).ToList();
            IEnumerable<JObject> events = Rows("events", e => (int)e["severity"] >= int.Parse(r["minAlarmValue"] ?? "0")
                && (!hasFrom || (DateTime)e["createdUTC"] >= from.ToUniversalTime()) && (!hasTo || (DateTime)e["createdUTC"] <= to.ToUniversalTime())
                && doors(e) && people(e) && (reasons.Count == 0 || reasons.Contains((string)e["reason"])));
            return ExtJs(true, Page(events, r, "id"));
        }

        /// <summary>
        /// The people of these groups, by id.
        /// </summary>
        private IEnumerable<JObject> InGroups(IEnumerable<string> groupIds)
        {
            return groupIds.Select(id => Row("groups", id)).Where(g => g != null).SelectMany(g => Members(g).Select(m => Row("people", (string)m))).Where(p => p != null).Distinct();
        }

        private Reply Notify(Request r)
        {
            if (Row("events", r["eventId"]) == null)
                return ExtJs(false, null, "Unknown event " + r["eventId"]);
            List<string> groups = Ids(r, "toGroupIds");
            if (groups.Any(id => Row("groups", id) == null))
                return ExtJs(false, null, "Unknown group among " + r["toGroupIds"]);
            JObject notification = Add("notifications", Merge(Fields(r, "templateName", "channel", "customMessage", "subject", "eventId", "credentialTypeId"),
                new JObject { ["recipients"] = new JArray(InGroups(groups).Select(p => p["id"])) }));
            return ExtJs(true, notification);
        }

        private Reply SendEmail(Request r)
        {
            List<string> to = Ids(r, "ToRecipients"), cc = Ids(r, "CcRecipients"), bcc = Ids(r, "BccRecipients");
            string wrong = to.Concat(cc).Concat(bcc).FirstOrDefault(a => !a.Contains("@"));
            if (to.Count == 0 || wrong != null)
                return ExtJs(false, null, "Not an e-mail address: '" + wrong + "'");
            return ExtJs(true, Add("emails", new JObject { ["subject"] = r["Subject"], ["body"] = r["Body"], ["to"] = new JArray(to), ["cc"] = new JArray(cc), ["bcc"] = new JArray(bcc), ["attachments"] = new JArray(Ids(r, "Attachments")) }));
        }

        /// <summary>
        /// Fills the named template's {Who}, {What}, {Where} and {When} and sends it to the people
        /// given and those in the groups given, at their primary e-mail addresses.
        /// </summary>
        private Reply SendEmailTemplate(Request r)
        {
            JObject template = Row("emailTemplates", r["TemplateName"], "name");
            if (template == null)
                return ExtJs(false, null, "Unknown template " + r["TemplateName"]);
            Func<string, JArray> addresses = kind => new JArray(Ids(r, kind + "PersonIds").Select(id => Row("people", id)).Where(p => p != null).Concat(InGroups(Ids(r, kind + "GroupIds")))
                .Select(p => (string)p["contactInfo"]?["primaryEmail"]).Where(a => !string.IsNullOrEmpty(a)).Distinct());
            JArray to = addresses("To");
            if (to.Count == 0)
                return ExtJs(false, null, "None of the recipients has an e-mail address");
            Func<string, string> fill = text => new[] { "Who", "What", "Where", "When" }.Aggregate(text, (t, k) => t.Replace("{" + k + "}", r[k]));
            return ExtJs(true, Add("emails", new JObject
            {
                ["subject"] = fill((string)template["subject"]),
                ["body"] = fill((string)template["body"]),
                ["to"] = to,
                ["cc"] = addresses("Cc"),
                ["bcc"] = addresses("Bcc"),
                ["eventId"] = r["EventId"],
                ["attachments"] = new JArray(Ids(r, "Attachments"))
            }));
        }

        #endregion

        #region Plugin storage and video

        private JObject Storage(string pluginType)
        {
            JObject storage = (JObject)(State["pluginStorage"] ?? (State["pluginStorage"] = new JObject()));
            return (JObject)(storage[pluginType] ?? (storage[pluginType] = new JObject()));
        }

        private IEnumerable<JObject> Cameras(Request r)
        {
            Func<JObject, bool> ids = Among(r, "cameraIds"), systems = Among(r, "videoSystemIds", "applianceId");
            List<string> readers = Rows("readers", reader => (string)reader["doorId"] == r["doorId"]).Select(reader => (string)reader["id"]).ToList();
            return Rows("cameras", c => ids(c) && systems(c)
                    && (!Given(r, "doorId") || Rows("cameraLinks", l => (string)l["cameraId"] == (string)c["id"] && readers.Contains((string)l["readerId"])).Any()))
                .Select(c => Merge((JObject)c.DeepClone(), new JObject
                {
                    ["applianceName"] = Row("videoSystems", (string)c["applianceId"])?["name"],
                    ["address"] = Row("videoSystems", (string)c["applianceId"])?["address"],
                    ["doorName"] = Row("doors", (string)Rows("readers", reader => Rows("cameraLinks", l => (string)l["cameraId"] == (string)c["id"] && (string)l["readerId"] == (string)reader["id"]).Any()).FirstOrDefault()?["doorId"])?["name"]
                }));
        }

        /// <summary>
        /// A refusal is a negative ApplianceId: -100 no such video system, -101 unknown type, -103
        /// an address another system has.
        /// </summary>
        private Reply SaveVideoSystem(Request r, JObject system)
        {
            bool create = r.Path.EndsWith("CreateVideoSystem");
            int error = !create && system == null ? -100
                : (create || Given(r, "videoSystemType")) && Row("videoSystemTypes", r["videoSystemType"]) == null ? -101
                : Given(r, "address") && Rows("videoSystems", v => (string)v["address"] == r["address"] && v != system).Any() ? -103 : 0;
            if (error != 0)
                return Xml(new JObject { ["applianceId"] = error });
            if (create)
                system = Add("videoSystems", new JObject());
            Merge(system, Fields(r, "name", "address", "videoUser", "password", "systemAlias", "port", "streamPort", "useHttps"));
            if (Given(r, "videoSystemType"))
                Merge(system, new JObject { ["applianceTypeId"] = int.Parse(r["videoSystemType"]), ["applianceTypeName"] = Row("videoSystemTypes", r["videoSystemType"])["name"] });
            return Xml(new JObject { ["applianceId"] = system["id"] });
        }

        /// <summary>
        /// A reader shows one camera: -104 no such camera, -105 no such reader, -106 the reader has
        /// one already.
        /// </summary>
        private Reply LinkCamera(Request r)
        {
            int error = Row("cameras", r["cameraId"]) == null ? -104
                : Row("readers", r["readerId"]) == null ? -105
                : Rows("cameraLinks", l => (string)l["readerId"] == r["readerId"]).Any() ? -106 : 0;
            return Xml(new JObject { ["id"] = error != 0 ? error : (int)Add("cameraLinks", new JObject { ["cameraId"] = int.Parse(r["cameraId"]), ["readerId"] = int.Parse(r["readerId"]) })["id"] });
        }

        #endregion
    }
}
