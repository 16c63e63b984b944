/*
 * Drives the web application end to end. A fixture starts the Server with state from state.json
 * and hosts the web app pointed at its port. Each test sends requests through WebAppHost and
 * compares the replies with the Server's State, ButtonEvents and Subscriptions. IClassFixture
 * shares one server and one hosted app across every test in the class, so tests that need a device
 * register their own with fresh GUIDs rather than relying on one another. Other tests cover error
 * codes and messages, the HTTPS redirect, attribute route generation, and the heartbeat pinger
 * against a local HttpListener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using AccessControlServer;
using Garbenia.EAC.MobileCredential.Controllers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The access-control stand-in on a free loopback port, and the web service hosted in Mono's
    /// ASP.NET with its own Web.config pointed at it (RequireSSL on, as it ships).
    /// </summary>
    public class WebServiceFixture : IDisposable
    {
        public WebServiceFixture()
        {
            // Start must run before Create, because Create writes Server.Port into the hosted
            // app's Web.config.
            Server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json")).Start();
            Host = WebAppHost.Create(Server.Port);
        }

        public Server Server { get; private set; }
        public WebAppHost Host { get; private set; }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class WebServiceTests : IClassFixture<WebServiceFixture>
    {
        private readonly Server _server;
        private readonly WebAppHost _host;

        public WebServiceTests(WebServiceFixture fixture)
        {
            _server = fixture.Server;
            _host = fixture.Host;
        }

        /// <summary>
        /// Parses the body as JSON, so it throws on plain text or an HTML error page. Tests
        /// expecting those use _host.Send directly.
        /// </summary>
        private JObject Get(string path)
        {
            return JObject.Parse(_host.Send("GET", path).Text);
        }

        /// <summary>
        /// Registers a new device and returns its query arguments.
        /// </summary>
        private string Registered()
        {
            // Fresh GUIDs keep each device unique on the shared server. The N format gives 32 hex
            // digits with no dashes.
            string device = "DeviceId=" + Guid.NewGuid().ToString("N") + "&Credential=c-" + Guid.NewGuid().ToString("N");
            Assert.True((bool)Get("Credential/Register?" + device)["success"]);
            return device;
        }

        [Fact]
        public void HeartbeatVersionAndMultiFactor()
        {
            Assert.Equal("OK", _host.Send("GET", "Credential/Heartbeat").Text);

            var version = Get("Credential/Version")["data"];
            // The version reply mirrors the server's state for IaVersion and IaSystemId, next to
            // its own Version of 1.0.0.0.
            Assert.Equal(_server.State["system"]["version"], version["IaVersion"]);
            Assert.Equal(_server.State["system"]["systemId"], version["IaSystemId"]);
            Assert.Equal("1.0.0.0", (string)version["Version"]);

            // This endpoint returns a bare true rather than a JSON envelope, so the raw text is
            // compared.
            Assert.Equal("true", _host.Send("GET", "Credential/MultiFactorRequired?" + Registered()).Text);
        }

        [Fact]
        public void RegisteredDeviceListsDoorsAndButtons()
        {
            string device = Registered();
            var doors = Get("Credential/Doors?" + device);
            Assert.True((bool)doors["success"]);
            // Names are compared in order, so the reply must keep the server state's order. The
            // reply uses Name where the state uses name.
            Assert.Equal(_server.State["doors"].Select(d => (string)d["name"]), doors["data"].Select(d => (string)d["Name"]));

            var buttons = Get("Credential/Buttons?" + device);
            Assert.Equal(_server.State["virtualButtons"].Select(b => (string)b["name"]), buttons["data"].Select(b => (string)b["Name"]));

            var unknown = Get("Credential/Doors?DeviceId=nobody&Credential=none");
            Assert.False((bool)unknown["success"]);
            Assert.Equal("Unknown device or credential", (string)unknown["errorMsg"]);
        }

        [Fact]
        public void AccessUnlocksTheDoorItsStatusThenReports()
        {
            string device = Registered();
            // DoorId 2 must start locked in the server state. After Access it reports Locked false
            // while Status stays Closed, so locking and door position are separate fields.
            Assert.True((bool)Get("Credential/Status?" + device + "&DoorId=2")["data"]["Locked"]);

            Assert.True((bool)Get("Credential/Access?" + device + "&DoorId=2")["success"]);

            var status = Get("Credential/Status?" + device + "&DoorId=2")["data"];
            Assert.False((bool)status["Locked"]);
            Assert.Equal("Closed", (string)status["Status"]);
        }

        [Fact]
        public void CustomerLogoIsTheServersImage()
        {
            // The logo is sent as raw image bytes, identical to logo.jpg in the test output. An
            // unknown device gets HTTP 400 instead of a JSON envelope.
            var logo = _host.Send("GET", "Credential/CustomerLogo?" + Registered());
            Assert.Equal("image/jpg", logo.ContentType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.jpg")), logo.Bytes);

            Assert.Equal(400, _host.Send("GET", "Credential/CustomerLogo?DeviceId=nobody&Credential=none").Status);
        }

        [Fact]
        public void ButtonPressReachesTheServer()
        {
            string device = Registered();
            // Button presses are POSTs with form fields. The test expects ButtonId 2 to reach the
            // virtualButtons entry at index 1, whose name the server records.
            Assert.True((bool)JObject.Parse(_host.Send("POST", "Credential/Buttons", device + "&ButtonId=2").Text)["success"]);
            Assert.Contains((string)_server.State["virtualButtons"][1]["name"], _server.ButtonEvents);

            var unknown = JObject.Parse(_host.Send("POST", "Credential/Buttons", device + "&ButtonId=99").Text);
            // An unknown button is reported under errorList, not errorMsg. Each endpoint's key
            // name is checked exactly.
            Assert.Equal("Unknown virtual button 99", (string)unknown["errorList"]);
        }

        [Fact]
        public void LocationIsFixedAndPostingNeedsBothCoordinates()
        {
            var location = Get("Credential/Location?" + Registered() + "&DoorId=1");
            Assert.Equal(1, (int)location["DoorId"]);
            Assert.Equal(39.768403, (double)location["Latitude"]);
            Assert.Equal(-86.158608, (double)location["Longitude"]);

            // A location post with both coordinates answers with this message text. Leaving out
            // Longitude gives errorCode -1.
            Assert.Equal("Location posted", (string)JObject.Parse(_host.Send("POST", "Credential/Location", "DeviceId=d&Credential=c&Latitude=39.7&Longitude=-86.1").Text)["errorMsg"]);
            var missing = JObject.Parse(_host.Send("POST", "Credential/Location", "DeviceId=d&Credential=c&Latitude=39.7").Text);
            Assert.Equal(-1, (int)missing["errorCode"]);
        }

        [Fact]
        public void SubscribeAndUnsubscribeChangeTheServersCredentials()
        {
            string device = Guid.NewGuid().ToString("N");
            // Subscribe is a POST and unsubscribe a DELETE on the same path. The server's
            // Subscriptions list shows each effect, and the reply echoes DeviceToken as
            // deviceToken.
            var subscribed = JObject.Parse(_host.Send("POST", "IA/Users/Subscribe", "DeviceId=" + device + "&DeviceToken=t1&Username=admin&Password=admin").Text);
            Assert.True((bool)subscribed["success"]);
            Assert.Equal("t1", (string)subscribed["data"]["deviceToken"]);
            Assert.Contains(device, _server.Subscriptions);

            Assert.True((bool)JObject.Parse(_host.Send("DELETE", "IA/Users/Subscribe", "DeviceId=" + device + "&Username=admin&Password=admin").Text)["success"]);
            Assert.DoesNotContain(device, _server.Subscriptions);

            var refused = JObject.Parse(_host.Send("POST", "IA/Users/Subscribe", "DeviceId=" + device + "&Username=admin&Password=wrong").Text);
            Assert.Equal("Invalid username or password", (string)refused["errorList"]);
        }

        /// <summary>
        /// Each row leaves out or changes one input: -1 without DeviceId, -2 without Credential, -3
        /// with both given for device d. The Status row also sends DoorId 0, which fails later for
        /// a registered device, so getting -2 shows the credential checks run before door checks.
        /// </summary>
        [Theory]
        [InlineData("Credential/Doors?Credential=c&CredentialType=wiegand", -1)]
        [InlineData("Credential/Status?DeviceId=d&CredentialType=wiegand&DoorId=0", -2)]
        [InlineData("Credential/Access?DeviceId=d&Credential=c&CredentialType=wiegand", -3)]
        [InlineData("Credential/Location?DeviceId=d&Credential=c&CredentialType=Wiegand", -3)]
        public void CredentialChecksComeFirstInTheirOrder(string path, int code)
        {
            var refused = Get(path);
            Assert.False((bool)refused["success"]);
            Assert.Equal(code, (int)refused["errorCode"]);
        }

        [Fact]
        public void DoorAndButtonChecksFollowTheCredential()
        {
            string device = Registered();
            // With a registered device, the door checks run: no DoorId and DoorId 0 give different
            // messages under ErrorList. The button check reports under errorMsg instead.
            Assert.Equal("No Door Id supplied", (string)Get("Credential/Access?" + device)["ErrorList"]);
            Assert.Equal("Invalid Door Id", (string)Get("Credential/Status?" + device + "&DoorId=0")["ErrorList"]);
            Assert.Equal("Invalid Button Id", (string)JObject.Parse(_host.Send("POST", "Credential/Buttons", device).Text)["errorMsg"]);
        }

        [Fact]
        public void RequireSslRedirectsPlainHttp()
        {
            var reply = _host.Send("GET", "Credential/Heartbeat", secure: false);
            Assert.Equal(302, reply.Status);
            Assert.StartsWith("https://", reply.Location);

            // This process's configuration has no RequireSSL setting: HTTPS stays required.
            var filters = new System.Web.Mvc.GlobalFilterCollection();
            Garbenia.EAC.MobileCredential.MvcApplication.RegisterGlobalFilters(filters);
            Assert.Contains(filters, filter => filter.Instance is System.Web.Mvc.RequireHttpsAttribute);
        }

        [Fact]
        public void AspNetAttributeRoutesStartWithTheControllerAndKeepTheirNamesApart()
        {
            var routes = new System.Web.Routing.RouteCollection();
            // Both controllers add to one collection. Each URL starts with the controller name
            // without the Controller suffix, ActionName renames Unlock to Open, and both Ping
            // overloads get a route. Sorting makes the check independent of the order in which
            // routes are added.
            BaseController.GenerateRoutesUsingAspNetAttributes(typeof(ProbeController), ref routes);
            BaseController.GenerateRoutesUsingAspNetAttributes(typeof(PanelController), ref routes);
            Assert.Equal(new[] { "Panel/Ping/{id}", "Probe/Open/{id}", "Probe/Ping/{id}", "Probe/Ping/{id}" },
                routes.OfType<System.Web.Routing.Route>().Select(route => route.Url).OrderBy(url => url));
        }

        public class ProbeController : System.Web.Mvc.Controller
        {
            [System.Web.Mvc.HttpGet] public System.Web.Mvc.ActionResult Ping() { return null; }
            [System.Web.Mvc.HttpPost] public System.Web.Mvc.ActionResult Ping(string id) { return null; }
            [System.Web.Mvc.HttpPut, System.Web.Mvc.ActionName("Open")] public System.Web.Mvc.ActionResult Unlock() { return null; }
        }

        public class PanelController : System.Web.Mvc.Controller
        {
            [System.Web.Mvc.HttpGet] public System.Web.Mvc.ActionResult Ping() { return null; }
        }

        [Fact]
        public void HeartbeatManagerPingsTheUrlsRoutesCollect()
        {
            // RegisterRoutes returns an object whose HeartbeatUrls holds exactly one entry: the
            // HTTPS heartbeat on localhost port 443 every 60 seconds.
            var collected = Garbenia.EAC.MobileCredential.MvcApplication.RegisterRoutes(new System.Web.Routing.RouteCollection()).HeartbeatUrls.Single();
            Assert.Equal("https://localhost:443/Credential/Heartbeat", collected.Url);
            Assert.Equal(60, collected.DelaySeconds);

            // Port 0 lets the OS pick a free port, which is read and then released so HttpListener
            // can claim it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // A one-second delay keeps the five-second wait short. The manager is stopped before
            // the listener closes.
            var manager = new AspNetHeartbeatManager(new System.Collections.Generic.List<HeartbeatUrl> { new HeartbeatUrl { Url = url + "MobileCredential/Credential/Heartbeat", DelaySeconds = 1 } });
            manager.Start();
            var ping = listener.GetContextAsync();
            Assert.True(ping.Wait(5000));
            Assert.Equal("/MobileCredential/Credential/Heartbeat", ping.Result.Request.Url.AbsolutePath);
            // Closing the response lets the manager's pending request complete before Stop.
            ping.Result.Response.Close();
            manager.Stop();
            listener.Close();
        }
    }
}
