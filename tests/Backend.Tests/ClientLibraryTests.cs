/*
 * Drives the client library end to end against a local HTTP server that one fixture starts once
 * per test class, then checks what each call did in the server's JSON state, its keep-alive counts
 * and subscriptions, or in the exceptions the client throws. The fixture starts the server on a
 * state file in the test output directory, hands out clients aimed at its port and the IntelliM
 * web root, and stops it after the class's last test. Every test shares that server and its data,
 * so tests make their own serials, names and external ids with Unique. They then look only at
 * records they created or at counts taken just before. Error paths are checked both as error text
 * in a normal reply and as HTTP failures turned into the HttpException subclasses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using AccessControlServer;
using HttpServer.Exceptions;
using IntellimAccess.Api;
using IntellimAccess.Api.Contracts;
using IntellimAccess.Api.Contracts.Mirror;
using Newtonsoft.Json.Linq;
using SsoHelper;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// xUnit makes one instance for the whole ClientLibraryTests class and disposes it after the
    /// class's last test, so every test sees the same running server and the same accumulated
    /// state.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            // The value kept is what Start returns, so Server must already be listening when the
            // constructor ends; tests read its Port and State right away.
            Server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json")).Start();
        }

        public Server Server { get; private set; }

        public IntellimAccessApi Api()
        {
            return new IntellimAccessApi { Hostname = "127.0.0.1", Port = Server.Port.ToString(), WebRoot = "IntelliM" };
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    /// <summary>
    /// xUnit creates a new instance of this class for each test, so _api is fresh every time while
    /// _server and its State carry over from test to test.
    /// </summary>
    public class ClientLibraryTests : IClassFixture<StandInFixture>
    {
        private readonly Server _server;
        private readonly IntellimAccessApi _api;
        /// <summary>
        /// Most calls run as this account. The guard account used further down gets narrower
        /// answers: fewer zones and customers, and refusals.
        /// </summary>
        private readonly IntellimAccessCredentials _admin = new IntellimAccessCredentials("admin", "admin");
        private readonly string _base;

        public ClientLibraryTests(StandInFixture fixture)
        {
            _server = fixture.Server;
            _api = fixture.Api();
            // The raw Get/Post/Put/Delete and SSO calls take full URLs, so this must use the same
            // web root that StandInFixture.Api passes to the client.
            _base = "http://127.0.0.1:" + _server.Port + "/IntelliM";
        }

        /// <summary>
        /// Keeps only the first eight hex digits of a GUID, so Unique("SN") gives something like
        /// "SN3f2a9c1b". That is short enough for names and still makes a clash between tests on
        /// the shared state unlikely.
        /// </summary>
        private static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Reads the door straight from the server's JSON state, not through the client, so asserts
        /// check what the server really stored. First throws when no door has that id.
        /// </summary>
        private JObject Door(int id)
        {
            return (JObject)_server.State["doors"].First(d => (int)d["id"] == id);
        }

        /// <summary>
        /// Defaults put the door in zone 1 with behaviour 1 and door type 1. The create reply is
        /// JSON whose doorId is the new id.
        /// </summary>
        private int NewDoor(int inZone = 1, int behavior = 1)
        {
            string created = _api.Doors.CreateDoor(new DoorCreateRequest { Name = Unique("Door "), SerialNumber = Unique("SN"), DoorTypeId = 1, BehaviorId = behavior, InZoneId = inZone }, _admin);
            return (int)JObject.Parse(created)["doorId"];
        }

        /// <summary>
        /// The nested info objects are assigned directly, so a new PersonDetailItem must already
        /// hold them. CreatePerson answers in XML, which is parsed into ActionSubmitReturn. On
        /// failure its errorMsg becomes the assert message, and RecordId is the new person's id.
        /// </summary>
        private int NewPerson(string lastName, string email = null, string siteCode = null, string cardCode = null)
        {
            var person = new PersonDetailItem { ExternalId = Unique("P") };
            person.PersonalInfo.FirstName = "Test";
            person.PersonalInfo.LastName = lastName;
            person.ContactInfo.PrimaryEmail = email;
            person.BadgeInfo.SiteCode = siteCode;
            person.BadgeInfo.CardIssueCode = cardCode;
            var reply = new Garbenia.EAC.WebSerializer.WebSerializer().Deserialize<ActionSubmitReturn>(_api.People.CreatePerson(_admin, person), Garbenia.EAC.WebSerializer.SerializeFormat.Xml);
            Assert.True(reply.success, reply.errorMsg);
            return reply.RecordId;
        }

        [Fact]
        public void CookieSignInAndRawCalls()
        {
            // The first raw Get signs in with the given user and password and leaves the session
            // cookie in this container under the base URI, so the later calls can reuse it.
            var cookies = new CookieContainer();
            Assert.Equal("SITE-0042", _api.Get(_base + "/systemsettings/getsiteid.ashx", "admin", "admin", cookies));
            Assert.NotNull(cookies.GetCookies(new Uri(_base))[Server.SessionCookie]);

            Assert.Contains("\"success\":true", _api.Post(_base + "/API/PrivilegesAPI/SetPluginStorage?plugintype=raw&key=k&value=v", "admin", "admin", cookies));
            // Reads back, under plugin type raw, the key k that the Post above stored with value
            // v.
            Assert.Contains("\"k\":\"v\"", _api.Put(_base + "/API/PrivilegesAPI/GetPluginStorage?key=raw", "admin", "admin", cookies));
            // An unknown person id comes back as error text in the reply body; the client does not
            // throw here.
            Assert.Contains("No such person", _api.Delete(_base + "/API/PeopleAPI/DeletePerson?id=999", "admin", "admin", cookies));

            // Counts are read first because other tests on the shared server also send keep-alives
            // for guard. SpinUntil then polls for up to 5000 ms, so the test passes even when the
            // keep-alive reaches the server on another thread after SetKeepAlive returns.
            int before = _server.KeepAlives.TryGetValue("guard", out int n) ? n : 0;
            _api.SetKeepAlive(_base, "guard", "guard", 60);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => _server.KeepAlives.TryGetValue("guard", out int now) && now > before, 5000));
        }

        [Fact]
        public void ExampleWorksAgainstTheServer()
        {
            // The example program is run with arguments in this order: host, port, web root, user,
            // password. A run must return 0 and add exactly one door and one person; with a wrong
            // password it must return 1. The before and after counts hold because xUnit runs the
            // tests of one class one at a time.
            int doors = _server.State["doors"].Count(), people = _server.State["people"].Count();
            string[] args = { "127.0.0.1", _server.Port.ToString(), "IntelliM", "admin", "admin" };
            Assert.Equal(0, IntellimAccessApiExample.Program.Main(args));
            Assert.Equal(doors + 1, _server.State["doors"].Count());
            Assert.Equal(people + 1, _server.State["people"].Count());
            args[4] = "wrong";
            Assert.Equal(1, IntellimAccessApiExample.Program.Main(args));
        }

        [Fact]
        public void SignsInAgainWhenTheSessionIsLost()
        {
            Assert.Equal("8.2.1.0", _api.Version.GetVersion(_admin));
            // After the first call has made a session, the server drops every session. The next
            // call with the same credentials must still succeed, which proves the client signs in
            // again by itself.
            _server.EndSessions();
            Assert.Equal("SITE-0042", _api.System.GetSiteid(_admin));
        }

        [Fact]
        public void SsoTokensStandForASession()
        {
            // A bad password gives an empty token rather than an exception.
            var sso = new SsoClient { SsoConfig = new SsoApiConfiguration { SsoTokenUri = _base + "/connect/token", SsoClientId = "mobilecredential", SsoSecret = "mobilecredential-secret" } };
            Assert.NotEmpty(sso.GetToken("admin", "admin"));
            Assert.Empty(sso.GetToken("admin", "wrong"));

            // A second client that gets its session through an SSO token. With real credentials
            // the call succeeds; a credentials object made from one string is passed as a token,
            // and a token the server does not know is refused with its text in the message.
            var api = new IntellimAccessApi { Hostname = "127.0.0.1", Port = _server.Port.ToString(), WebRoot = "IntelliM" };
            api.SsoConfig.UseSso = true;
            api.SsoConfig.SsoTokenUri = sso.SsoConfig.SsoTokenUri;
            api.SsoConfig.SsoClientId = sso.SsoConfig.SsoClientId;
            api.SsoConfig.SsoSecret = sso.SsoConfig.SsoSecret;
            Assert.Equal("8.2.1.0", api.Version.GetVersion(_admin));
            Assert.Equal("Access denied for user bogus-token", Assert.Throws<UnauthorizedException>(() => api.Version.GetVersion(new IntellimAccessCredentials("bogus-token"))).Message);
        }

        [Fact]
        public void ErrorRepliesBecomeTheCodesExceptions()
        {
            // Each failure maps to one exception: a wrong password gives UnauthorizedException, an
            // unknown API path NotFoundException, guard creating a customer UnauthorizedException
            // with a different text, and image data that is not base64 InternalServerException.
            Assert.Equal("Access denied for user admin", Assert.Throws<UnauthorizedException>(() => _api.Version.GetVersion(new IntellimAccessCredentials("admin", "wrong"))).Message);
            Assert.Throws<NotFoundException>(() => _api.Get(_base + "/API/NoSuchAPI/Call", "admin", "admin", new CookieContainer()));
            Assert.Equal("Access is denied", Assert.Throws<UnauthorizedException>(() => _api.Customers.CreateCustomer(new IntellimAccessCredentials("guard", "guard"), new CustomerDetailItem { CustomerId = "X" })).Message);
            Assert.Throws<InternalServerException>(() => _api.People.SetPersonImage(_admin, new SetImageModel { Id = NewPerson("Broken"), Image = "not base64!" }));
        }

        [Fact]
        public void CredentialCacheReplacesAnEntryWhosePasswordChanged()
        {
            // Adding the same user with the same password must leave the very same entry
            // (Assert.Same). A changed password must put a new entry in its place that holds the
            // new password.
            var cache = new IntellimAccess.Api.CredentialCache();
            cache.AddOrUpdate(new IntellimAccessCredentials("u", "p1"), false);
            var first = cache["u"];
            cache.AddOrUpdate(new IntellimAccessCredentials("u", "p1"), false);
            Assert.Same(first, cache["u"]);
            cache.AddOrUpdate(new IntellimAccessCredentials("u", "p2"), false);
            Assert.NotSame(first, cache["u"]);
            Assert.Equal("p2", cache["u"].Password);

            // First sign-ins of one user on several threads at once.
            System.Threading.Tasks.Parallel.For(0, 4000, i => cache.AddOrUpdate(new IntellimAccessCredentials("user" + i / 8, "p"), false));
            // i / 8 spreads the 4000 iterations over user0 to user499, eight adds each; for
            // example i = 3992 to 3999 all land on user499. Parallel.For would rethrow any
            // exception from AddOrUpdate, so reaching this check means the concurrent first adds
            // did not fail.
            Assert.NotNull(cache["user499"]);
        }

        [Fact]
        public void LockStatusChoosesTheEndpointAndToggleReadsTheDoor()
        {
            int id = NewDoor();
            // Each step sends one LockStatus for the new door and then checks the flags the server
            // stored on it.
            Func<LockStatus, string> set = status => _api.Doors.ModifyLockStatus(new DoorStatusFormData { Id = id, LockStatus = status }, _admin);

            set(LockStatus.Unlocked);
            Assert.False((bool)Door(id)["isLocked"]);
            set(LockStatus.Lockdown);
            Assert.True((bool)Door(id)["isLockdown"]);
            // While the door is in lockdown, a plain unlock is refused with text in the reply
            // rather than an exception.
            Assert.Contains("is in lockdown", set(LockStatus.Unlocked));
            set(LockStatus.Reverted);
            Assert.False((bool)Door(id)["isLockdown"]);
            // Reverted leaves lockdown and puts the door back to locked.
            Assert.True((bool)Door(id)["isLocked"]);

            set(LockStatus.Toggle);
            // Toggle flips whatever isLocked is now, so two toggles in a row return the door to
            // locked.
            Assert.False((bool)Door(id)["isLocked"]);
            set(LockStatus.Toggle);
            Assert.True((bool)Door(id)["isLocked"]);

            // Normal is rejected on the client side or the server side with an ApiException
            // carrying this exact message.
            Assert.Equal("Invalid LockStatus value", Assert.Throws<ApiException>(() => set(LockStatus.Normal)).Message);
        }

        [Fact]
        public void ZonesAndBehavioursLockTheirDoors()
        {
            // The new door sits in zone 3 with behaviour 2. The asserts expect door 2, from the
            // server's starting state, to follow both the zone command and the behaviour command
            // as well.
            int inZone = NewDoor(3, 2);
            _api.Zones.UpdateZones(new ZoneStatusFormData { LockStatus = LockStatus.UnlockTemporarily, ZoneIds = new List<int> { 3 } }, _admin);
            Assert.False((bool)Door(inZone)["isLocked"]);
            Assert.False((bool)Door(2)["isLocked"]);

            _api.Behaviors.UpdateBehavior(new BehaviorFormData { LockStatus = LockStatus.BehaviorLock, BehaviorIds = new List<int> { 2 } }, _admin);
            Assert.True((bool)Door(inZone)["isLocked"]);
            Assert.True((bool)Door(2)["isLocked"]);
        }

        [Fact]
        public void DoorIsCreatedConfiguredReplacedAndDeleted()
        {
            string serial = Unique("SN");
            // The door is created in zone 2, which the configuration below names East Wing.
            int id = (int)JObject.Parse(_api.Doors.CreateDoor(new DoorCreateRequest { Name = "Dock", SerialNumber = serial, DoorTypeId = 1, BehaviorId = 1, InZoneId = 2 }, _admin))["doorId"];
            // The serial number is checked before the door type: the second request repeats the
            // serial and never sets DoorTypeId, yet fails on the serial.
            Assert.Equal("Device Already In Use", Assert.Throws<ApiException>(() => _api.Doors.CreateDoor(new DoorCreateRequest { Name = "Again", SerialNumber = serial }, _admin)).Message);
            Assert.Equal("Invalid Door Type", Assert.Throws<ApiException>(() => _api.Doors.CreateDoor(new DoorCreateRequest { Name = "Odd", SerialNumber = Unique("SN"), DoorTypeId = 9 }, _admin)).Message);

            var configuration = _api.Doors.GetDoorConfiguration(id, _admin);
            Assert.Equal("Single Door", configuration.DoorTypeName);
            Assert.Equal("East Wing", configuration.InZoneName);

            // Only BehaviorId and Latitude are sent. The next read shows the name kept, so fields
            // left out of the request stay as they were. Behaviour 2 reads back as Card and PIN.
            _api.Doors.UpdateDoorConfiguration(new DoorConfigurationRequest { DoorId = id, BehaviorId = "2", Latitude = "39.1" }, _admin);
            configuration = _api.Doors.GetDoorConfiguration(id, _admin);
            Assert.Equal("Dock", configuration.Name);
            Assert.Equal("Card and PIN", configuration.BehaviorName);

            string replacement = Unique("SN");
            _api.Doors.ReplaceDoor(new DoorReplaceRequest { DoorId = id, SerialNumber = replacement, DeviceType = "Wireless Lock" }, _admin);
            // After the replace, the new serial finds the same door id.
            Assert.Equal(id, (int)JObject.Parse(_api.Doors.GetDoor(new DoorRequest { SerialNumber = replacement }, _admin))["Id"]);

            // UpdateDirty must list this door among those downloaded and clear its needsUpdate
            // flag.
            Assert.Contains(id, JObject.Parse(_api.Doors.InitiateDoorUpdate(new DoorStatusFormData { UpdateStatus = UpdateStatus.UpdateDirty }, _admin))["data"]["downloaded"].Select(d => (int)d));
            Assert.False((bool)Door(id)["needsUpdate"]);

            // The door is deleted by its current serial, the replacement one, not by its id.
            _api.Doors.DeleteDevice(replacement, _admin);
            Assert.Equal("Door does not exist", Assert.Throws<ApiException>(() => _api.Doors.GetDoorConfiguration(id, _admin)).Message);
        }

        [Fact]
        public void DoorCataloguesAndReaders()
        {
            // The catalogues come back in the server's order, and the asserts compare them in that
            // order.
            Assert.Equal(new[] { "Single Door", "Turnstile" }, _api.Doors.GetDoorTypes(_admin).Select(t => t.Name));
            Assert.Equal(new[] { "Card Only", "Card and PIN" }, _api.Doors.GetBehaviors(_admin).Select(t => t.Name));
            Assert.Equal("(UTC-05:00) Eastern Time", _api.Doors.GetTimeZones(_admin).First().DisplayName);
            // The image for door type 2 must match logo.jpg in the output directory byte for byte.
            // Type 9 has no image and gives NotFoundException.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.jpg")), _api.Doors.GetDoorTypeImage(2, _admin));
            Assert.Throws<NotFoundException>(() => _api.Doors.GetDoorTypeImage(9, _admin));

            int id = NewDoor();
            // Making a door also gives it a reader whose DoorName is the door's stored name.
            Assert.Contains(_api.Doors.GetReaders(_admin), reader => reader.DoorId == id && reader.DoorName == (string)Door(id)["name"]);
        }

        [Fact]
        public void DoorStatusSummariesAndEvents()
        {
            int id = NewDoor();
            _api.Doors.ModifyLockStatus(new DoorStatusFormData { Id = id, LockStatus = LockStatus.Unlocked }, _admin);
            var status = _api.Doors.GetDoorsStatus(_admin, new DoorSearchQueryString { DoorIds = { id } }).Single();
            Assert.Equal((string)Door(id)["name"], status.Door);
            // The status reports the lock state as the text "false", not as a bool.
            Assert.Equal("false", status.LockStatus);

            Assert.Equal((string)Door(id)["name"], (string)JObject.Parse(_api.Doors.GetDoorSummary(id, _admin))["data"]["name"]);
            var names = JObject.Parse(_api.Doors.GetDoorNames(_admin, 0, 100))["data"]["items"].Select(d => (string)d["name"]).ToList();
            // Door names must already arrive in descending ordinal order.
            Assert.Equal(names.OrderByDescending(n => n, StringComparer.Ordinal), names);

            _api.Events.CreateEvent(new NewEventFormData { Category = "Door Held Open", DoorId = id }, _admin);
            var events = JObject.Parse(_api.Doors.GetEventsForDoor(new DoorStatusFormData(), new DoorQueryString { DoorId = id }, _admin))["data"]["items"];
            // A new door has no earlier events, so the one just created must be the only one
            // returned.
            Assert.Equal("Door Held Open", (string)events.Single()["category"]);
        }

        [Fact]
        public void DoorOutputsCardAccessAndRemoteAccess()
        {
            int id = NewDoor();
            _api.Doors.SetDoorInputOutputStates(new DoorStatusFormData { Energized = true, IONames = new List<string> { "Relay 1" }, DoorIds = { id } }, _admin);
            // The IO name "Relay 1" is stored under the key Relay1, without the space.
            Assert.True((bool)Door(id)["outputs"]["Relay1"]);

            NewPerson("Cardholder", siteCode: "12", cardCode: "3456");
            var request = new IntellimAccess.Api.Contracts.AccessRequestContract { DoorId = id, SiteCode = "12", CardCode = "3456" };
            // A card with site code 12 and card code 3456, held by the person just made, must be
            // granted, and the grant unlocks the door.
            Assert.Contains("\"granted\":true", _api.Doors.RequestAccess(request, _admin));
            Assert.False((bool)Door(id)["isLocked"]);

            // Without ReaderId the request is not refused with an exception; it comes back as this
            // message text.
            Assert.Equal("PreventOrRestoreCardAccess requires the ReaderId!", _api.Doors.UpdateCardAccess(new UpdateCardAccessFormData { PreventAccess = true, DoorIds = new List<int> { id } }, _admin));
            _api.Doors.UpdateCardAccess(new UpdateCardAccessFormData { PreventAccess = true, DoorIds = new List<int> { id }, SiteCode = "12", CardCode = "3456", ReaderId = 1 }, _admin);
            Assert.Contains("Access denied", _api.Doors.RequestAccess(request, _admin));
            // An empty access request must fail with error code -103.
            Assert.Equal(-103, Assert.Throws<ApiException>(() => _api.Doors.RequestAccess(new IntellimAccess.Api.Contracts.AccessRequestContract(), _admin)).errorCode);
        }

        [Fact]
        public void PeopleAreCreatedListedUpdatedSuspendedAndDeleted()
        {
            string lastName = Unique("Zed");
            int id = NewPerson(lastName);
            var duplicate = new PersonDetailItem { ExternalId = _api.People.GetPersonDetails(_admin, new PeopleQueryString { Id = id }).ExternalId };
            duplicate.PersonalInfo.LastName = "Twin";
            // A second person with an external id already in use is refused with text in the
            // reply.
            Assert.Contains("is in use", _api.People.CreatePerson(_admin, duplicate));

            var update = new PersonDetailItem { Id = id };
            update.PersonalInfo.Title = "Engineer";
            // Only Title is set. The reads that follow show the last name kept, so the update
            // leaves untouched fields alone.
            _api.People.UpdatePerson(_admin, update);
            var details = _api.People.GetPersonDetails(_admin, new PeopleQueryString { Id = id });
            Assert.Equal("Engineer", details.PersonalInfo.Title);
            Assert.Equal(lastName, details.PersonalInfo.LastName);

            _api.People.SuspendPerson(_admin, id);
            // The last name comes from Unique, so the text search finds exactly this person.
            Assert.Equal("Suspended", _api.People.GetPeople(_admin, new PeopleQueryString { TextSearch = lastName }).Single().CardStatus);

            _api.People.DeletePerson(_admin, new PeopleQueryString { Id = id });
            Assert.Empty(_api.People.GetPeople(_admin, new PeopleQueryString { TextSearch = lastName }));
        }

        [Fact]
        public void PeopleListHonoursTheSortDirection()
        {
            NewPerson("Able");
            NewPerson("Baker");
            // The four-argument PeopleQueryString asks for lastName sorted DESC. The list must
            // come back already in descending ordinal order.
            var names = _api.People.GetPeople(_admin, new PeopleQueryString(0, 100, "lastName", "DESC")).Select(p => p.LastName).ToList();
            Assert.Equal(names.OrderByDescending(n => n, StringComparer.Ordinal), names);
        }

        [Fact]
        public void PersonImagesAreScaledAndStored()
        {
            int id = NewPerson("Portrait");
            string file = Path.GetTempFileName();
            // A 200×100 PNG, so the source is twice as wide as it is tall.
            using (var picture = new Bitmap(200, 100))
                picture.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            // With false the stored image is 360×480 whatever the source's shape. With true the
            // 2:1 shape is kept, so a width of 360 gives a height of 180.
            Assert.True(_api.People.SendPersonImage(_admin, file, id, false));
            using (var stored = Image.FromStream(new MemoryStream(_api.People.GetPersonImage(_admin, id, 1))))
                Assert.Equal(new Size(360, 480), stored.Size);
            Assert.True(_api.People.SendPersonImage(_admin, file, id, true));
            using (var stored = Image.FromStream(new MemoryStream(_api.People.GetPersonImage(_admin, id, 1))))
                Assert.Equal(new Size(360, 180), stored.Size);
            File.Delete(file);

            // Only image numbers the server accepts can be set; number 3 is refused with text.
            // Slot 2 was never filled, so reading it gives NotFoundException.
            Assert.Contains("Invalid ImageNumber", _api.People.SetPersonImage(_admin, new SetImageModel { Id = id, Image = "AA==", ImageNumber = 3 }));
            Assert.Throws<NotFoundException>(() => _api.People.GetPersonImage(_admin, id, 2));
        }

        [Fact]
        public void BulkImportAndGroupMembership()
        {
            string group = Unique("Crew ");
            string extId = Unique("B");
            // The second record has no last name. The reply must count one insert and report that
            // record's error, and the first record must become a member of the group named in its
            // GroupNames.
            var bulk = new BulkInsertWrapper { Data = { new BulkPersonModel { ExternalId = extId, LastName = "Bulk", GroupNames = { group } }, new BulkPersonModel { ExternalId = Unique("B") } } };
            var reply = JObject.Parse(_api.People.BulkImport(Newtonsoft.Json.JsonConvert.SerializeObject(bulk), _admin));
            Assert.Equal(1, (int)reply["data"]["inserted"]);
            Assert.Contains("A last name is required", (string)reply["data"]["errors"][0]);

            int id = _api.People.GetPersonDetails(_admin, new PeopleQueryString(0, extId)).Id;
            Assert.Equal(group, _api.People.GetPeopleGroupMembership(_admin, new PeopleQueryString { Id = id }).Single().Name);
        }

        [Fact]
        public void GroupsTakeInPeopleByIdNameAndExternalId()
        {
            int first = NewPerson("First"), second = NewPerson("Second");
            string name = Unique("Team ");
            var group = new GroupModel { Name = name };
            group.PeopleInGroup.Add(first);
            // The group starts with the first person. Creating it again under the same name is
            // refused with text.
            Assert.Contains("\"success\":true", _api.Groups.CreateGroup(_admin, group));
            Assert.Contains("in use", _api.Groups.CreateGroup(_admin, new GroupModel { Name = name }));

            var byName = new GroupModel { Name = name };
            byName.PeopleInGroup.Add(second);
            // Sending only the second person by group name must add to the membership rather than
            // replace it, since both ids are expected afterwards.
            _api.Groups.UpdateGroup(_admin, byName);
            Assert.Equal(new[] { first, second }, _api.Groups.GetPeopleInGroup(_admin, new GroupModel { Name = name }).Select(p => p.Id).OrderBy(i => i));
            Assert.DoesNotContain(_api.Groups.GetPeopleNotInGroup(_admin, new GroupModel { Name = name }), p => p.Id == first);
            Assert.Equal(2, _api.Groups.GetPeopleInGroup(_admin, new GroupModel { Name = name }, 0, 1).Count);
            Assert.Equal(_api.Groups.GetPeopleNotInGroup(_admin, new GroupModel { Name = name }).Count, _api.Groups.GetPeopleNotInGroup(_admin, new GroupModel { Name = name }, 0, 1).Count);
            Assert.Contains(name, _api.Groups.GetGroupNames(_admin, new GroupQueryString()));

            _api.Groups.DeleteGroup(_admin, new GroupModel { Name = name });
            // Once the group is deleted its details come back null, but asking for its members
            // throws.
            Assert.Null(_api.Groups.GetGroupDetails(_admin, new GroupModel { Name = name }));
            Assert.ThrowsAny<Exception>(() => _api.Groups.GetPeopleInGroup(_admin, new GroupModel { Name = name }));
        }

        [Fact]
        public void EventsAlarmsAndNotifications()
        {
            int eventId = (int)JObject.Parse(_api.Events.CreateEvent(new NewEventFormData { Category = "Intrusion", DoorId = 2 }, _admin))["data"]["eventId"];
            // Raising the alarm gives the event severity 128. A minimum of 100 keeps it and a
            // minimum of 200 leaves it out. Passing eventId - 1 as the starting id makes the new
            // event the first one returned.
            _api.Events.RaiseAlarm(new RaiseAlarmFormData { EventId = eventId }, _admin);
            Assert.Equal(128, (int)JObject.Parse(_api.Events.GetEventsSummarySinceId(_admin, eventId - 1, 100, 10))["data"]["items"].Single()["severity"]);
            Assert.Empty(JObject.Parse(_api.Events.GetEventsSummarySinceId(_admin, eventId - 1, 200, 10))["data"]["items"]);
            Assert.Equal(eventId, (int)JObject.Parse(_api.Events.GetEventsSinceId(_admin, eventId - 1, 10))["data"]["items"].Single()["id"]);
            Assert.Equal(eventId, (int)JObject.Parse(_api.Events.GetEvents(_admin, eventId - 1, DateTime.UtcNow.AddMinutes(-1), 10))["data"]["items"].Single()["id"]);

            // Dates go out in one format whatever the caller's culture.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // German culture formats dates differently. The finally block puts the thread's
            // culture back even if the call throws, so other tests are not affected.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            string dated;
            try
            {
                dated = _api.Events.CreateEvent(new NewEventFormData { Category = "Intrusion", DoorId = 2, CreatedUTC = new DateTime(2026, 1, 13, 8, 0, 0, DateTimeKind.Utc) }, _admin);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
            int datedId = (int)JObject.Parse(dated)["data"]["eventId"];
            // Only the calendar date is compared, which shows the date sent under the German
            // culture was read correctly.
            Assert.Equal(new DateTime(2026, 1, 13), ((DateTime)JObject.Parse(_api.Events.GetEventsSinceId(_admin, datedId - 1, 1))["data"]["items"].Single()["createdUTC"]).Date);
            Assert.Contains(eventId, JObject.Parse(_api.Events.GetEventHistory(new EventHistoryFormData { MinAlarmValue = 128, DoorIds = new List<int> { 2 } }, _admin))["data"]["items"].Select(e => (int)e["id"]));
            Assert.Contains("Door Forced Open", _api.Events.GetReasons(_admin));
            Assert.Contains("\"High\"", _api.Events.GetAlarmLevels(_admin));

            int person = NewPerson("Responder");
            var group = new GroupModel { Name = Unique("Responders ") };
            group.PeopleInGroup.Add(person);
            int groupId = (int)JObject.Parse(_api.Groups.CreateGroup(_admin, group))["data"]["id"];
            // The group ids go as strings. The recipients must be exactly the group's one member.
            var notice = JObject.Parse(_api.Events.PostNotification(new NotificationFormData { EventId = eventId, ToGroupIds = new List<string> { groupId.ToString() }, TemplateName = "Alarm" }, _admin));
            Assert.Equal(new[] { person }, notice["data"]["recipients"].Select(p => (int)p));

            int before = _server.KeepAlives.TryGetValue("admin", out int n) ? n : 0;
            // This keep-alive is counted before the call returns, so the count is checked at once
            // with no polling.
            _api.Events.KeepAlive(_admin);
            Assert.Equal(before + 1, _server.KeepAlives["admin"]);
        }

        [Fact]
        public void EmailIsSentPlainOrFromATemplate()
        {
            // The text with & + and % must come back unchanged, and an empty recipient is dropped
            // from the To list.
            var sent = JObject.Parse(_api.Email.SendEmail(new EmailContract { Subject = "R&D news", Body = "Tom & Jerry + friends = 100%", ToRecipients = new List<string> { "ops@example.com", "" } }, _admin));
            Assert.Equal(new[] { "ops@example.com" }, sent["data"]["to"].Select(t => (string)t));
            Assert.Equal("R&D news", (string)sent["data"]["subject"]);
            Assert.Equal("Tom & Jerry + friends = 100%", (string)sent["data"]["body"]);
            // An address with no @ is refused with text, not an exception.
            Assert.Contains("Not an e-mail address", _api.Email.SendEmail(new EmailContract { ToRecipients = new List<string> { "nobody" } }, _admin));

            int person = NewPerson("Mailed", "mailed@example.com");
            // The subject is built as the template name, a colon, then What. The recipient is the
            // person's primary e-mail.
            var template = JObject.Parse(_api.Email.SendEmailTemplate(new EmailTemplateContract { TemplateName = "Alarm", What = "Forced door", Who = "Panel", ToPersonIds = new List<string> { person.ToString() } }, _admin));
            Assert.Equal("Alarm: Forced door", (string)template["data"]["subject"]);
            Assert.Equal("mailed@example.com", (string)template["data"]["to"].Single());
        }

        [Fact]
        public void ZoneNamesScopeAndOperatorZones()
        {
            var zones = JObject.Parse(_api.Zones.GetZoneNames(_admin, 0, 10))["data"]["items"].Select(z => (string)z["name"]).ToList();
            // Zone names come sorted in ascending ordinal order. The Subset check only needs these
            // three to be among them.
            Assert.Equal(zones.OrderBy(z => z, StringComparer.Ordinal), zones);
            Assert.Subset(new HashSet<string>(zones), new HashSet<string> { "Campus", "Data Center", "East Wing" });
            _api.Zones.SetScope(2, _admin);
            Assert.Equal("East Wing", _api.Zones.GetScope(_admin).Name);

            var guard = new IntellimAccessCredentials("guard", "guard");
            // The guard account sees only East Wing and cannot set its scope to zone 3.
            Assert.Equal(new[] { "East Wing" }, JObject.Parse(_api.Zones.GetOperatorZones(guard))["data"].Select(z => (string)z["name"]));
            Assert.Contains("out of reach", _api.Zones.SetScope(3, guard));
        }

        [Fact]
        public void SystemInformationPluginStorageAndPeripherals()
        {
            Assert.Equal("8.2.1.0", _api.Version.GetVersion(_admin));
            Assert.Equal("SITE-0042", _api.System.GetSiteid(_admin));
            Assert.Equal("5", _api.Persistence.GetRefreshRates(_admin).DoorStatusRefreshRate);
            var information = _api.Persistence.GetSystemInformation(_admin);
            Assert.Equal("Administrator", information.Role);
            Assert.True(information.Capabilities.SupportsVirtualButtons);
            Assert.Equal(1, _api.Users.GetPersonIdRole(_admin).Id);

            // Stored data is grouped by plugin type. Reading a different type gives an empty
            // object.
            _api.Persistence.SetPersistentData(_admin, new PersistenceFormData { PluginType = "lpr", Key = "gate", Value = "open" });
            Assert.Equal("open", (string)JObject.Parse(_api.Persistence.GetPersistentData(_admin, new PersistenceFormData { PluginType = "lpr" }))["data"]["gate"]);
            Assert.Empty(JObject.Parse(_api.Persistence.GetPersistentData(_admin, new PersistenceFormData { PluginType = "other" }))["data"]);
            Assert.Contains("Lobby Intercom", _api.Peripherals.GetPeripherals(_admin));
        }

        [Fact]
        public void UsersCustomersAndMobileCredentials()
        {
            string customerId = Unique("C");
            _api.Customers.CreateCustomer(_admin, new CustomerDetailItem { CustomerId = customerId, CustomerName = "Annex" });
            Assert.Equal("Annex", _api.Customers.GetCustomersDetails(_admin, customerId).Single().CustomerName);
            Assert.Contains(_api.Customers.GetCustomers(_admin), c => c.CustomerId == customerId);
            // The guard account sees only the EAST customer.
            Assert.Equal(new[] { "EAST" }, _api.Customers.GetCustomers(new IntellimAccessCredentials("guard", "guard")).Select(c => c.CustomerId));
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.jpg")), _api.Customers.GetLogo(_admin));

            var user = new UserDetailItem { CustomerId = customerId };
            user.RoleInfo.Username = Unique("u");
            user.RoleInfo.Password = user.RoleInfo.PasswordConfirm = "pw";
            Assert.Contains("\"success\":true", _api.Users.CreateUser(_admin, user));
            Assert.Equal(user.RoleInfo.Username, _api.Users.GetUsersByCustomer(_admin, customerId).Single().Username);
            // The new user can sign in with the password set when the user was made.
            Assert.Equal("8.2.1.0", _api.Version.GetVersion(new IntellimAccessCredentials(user.RoleInfo.Username, "pw")));

            _api.Customers.DeleteCustomer(_admin, new CustomerDetailItem { CustomerId = customerId });
            Assert.Empty(_api.Customers.GetCustomersDetails(_admin, customerId));

            string device = Unique("phone");
            _api.Users.AddCredential(_admin, new CredentialInfo { DeviceId = device, Username = "admin", Password = "admin" });
            // Adding a mobile credential puts its device id in the server's Subscriptions, and
            // deleting it takes the device id out again.
            Assert.Contains(device, _server.Subscriptions);
            _api.Users.DeleteCredential(_admin, new CredentialInfo { DeviceId = device, Username = "admin", Password = "admin" });
            Assert.DoesNotContain(device, _server.Subscriptions);
        }

        [Fact]
        public void VideoSystemsCamerasAndReaderLinks()
        {
            Assert.Equal(new[] { "Network Video Recorder", "Cloud Video" }, _api.Video.GetApplianceTypes(_admin).Select(t => t.Name));
            string address = Unique("10.1.");
            // The create reply is XML carrying the new appliance id.
            int id = new Garbenia.EAC.WebSerializer.WebSerializer().Deserialize<ApplianceIdResponse>(
                _api.Video.CreateAppliance(new VideoApplianceContract { Name = "Annex NVR", Address = address, ApplianceTypeId = 2 }, _admin), Garbenia.EAC.WebSerializer.SerializeFormat.Xml).ApplianceId;
            // A second appliance at an address already in use fails with -103; an unknown
            // appliance type, 7, fails with -101.
            Assert.Equal(-103, Assert.Throws<ApiException>(() => _api.Video.CreateAppliance(new VideoApplianceContract { Name = "Twin", Address = address, ApplianceTypeId = 1 }, _admin)).errorCode);
            Assert.Equal(-101, Assert.Throws<ApiException>(() => _api.Video.CreateAppliance(new VideoApplianceContract { Name = "Odd", Address = Unique("10.2."), ApplianceTypeId = 7 }, _admin)).errorCode);
            _api.Video.UpdateAppliance(new VideoApplianceContract { Id = id, Name = "Annex Recorder" }, _admin);
            Assert.Equal("Annex Recorder", _api.Video.GetAppliances(new IdsRequestContract { Ids = new List<int> { id } }, _admin).Single().Name);

            int door = NewDoor();
            int reader = _api.Doors.GetReaders(_admin).Single(r => r.DoorId == door).Id;
            Assert.Equal(new[] { "Lobby Camera", "Server Room Camera" }, _api.Video.GetCameras(new CamerasRequest { ApplianceIds = { 1 } }, _admin).Select(c => c.Name));
            _api.Video.CreateCameraAssociation(new CameraAssociationRequest { CameraId = 2, ReaderId = reader }, _admin);
            // A reader already linked to camera 2 cannot be linked again (error -106). The reader
            // must still show camera 2 afterwards.
            Assert.Equal(-106, Assert.Throws<ApiException>(() => _api.Video.CreateCameraAssociation(new CameraAssociationRequest { CameraId = 1, ReaderId = reader }, _admin)).errorCode);
            Assert.Equal(2, _api.Doors.GetReaders(_admin).Single(r => r.Id == reader).CameraId);

            _api.Video.DeleteAppliance(id, _admin);
            Assert.Empty(_api.Video.GetAppliances(new IdsRequestContract { Ids = new List<int> { id } }, _admin));
        }
    }
}
