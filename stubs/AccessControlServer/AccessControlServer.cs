// Stand-in for the remote access-control server that the web service (002) and the client library
// (003) call. The real server commands door controllers and is not rebuilt: this small HTTP program
// on 127.0.0.1 answers the paths the code calls (shared/API-ENDPOINTS.md) from the state it loads
// from state.json beside it and keeps in memory, and from what each request carries.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AccessControlServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<Request, Reply>> _routes = new Dictionary<string, Func<Request, Reply>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _devices = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> _subscriptions = new Dictionary<string, JObject>();
        private readonly string _folder;
        private readonly object _lock = new object();

        public Server(string dataFile, string webRoot = "IntelliM")
        {
            _folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            State = JObject.Parse(File.ReadAllText(dataFile));
            WebRoot = webRoot;

            _routes["CustomCredential/GetSystemInformation.ashx"] = r => ExtJs(true, State["system"]);
            _routes["CustomCredential/RegisterCustomCredential.ashx"] = Register;
            _routes["CustomCredential/GetDoors.ashx"] = r => ForDevice(r, () => ExtJs(true, new JArray(Doors.Select(DoorModel))));
            _routes["CustomCredential/RequestAccess.ashx"] = r => ForDevice(r, () => RequestAccess(r));
            _routes["CustomCredential/GetCustomerLogo.ashx"] = r => _devices.ContainsKey(r["DeviceId"] ?? "") && _devices[r["DeviceId"]] == r["Credential"]
                ? new Reply(File.ReadAllBytes(Path.Combine(_folder, (string)State["logo"])), "image/jpeg")
                : new Reply(403, "Unknown device or credential");
            _routes["CustomCredential/GetDoorStatus.ashx"] = r => ForDevice(r, () => ForDoor(r["DoorId"], door => ExtJs(true, DoorStatus(door))));
            _routes["CustomCredential/GetVirtualButtons.ashx"] = r => ForDevice(r, () => ExtJs(true, State["virtualButtons"]));
            _routes["CustomCredential/SendVirtualButtonEvent.ashx"] = r => ForDevice(r, () => PressButton(r));
            _routes["API/AnonymousAPI/AddOrUpdateCredential"] = Subscribe;
            _routes["API/AnonymousAPI/RemoveCredential"] = Unsubscribe;
        }

        public JObject State { get; private set; }
        public string WebRoot { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// What the virtual buttons pressed so far, in order.
        /// </summary>
        public List<string> ButtonEvents { get; } = new List<string>();

        private IEnumerable<JObject> Doors
        {
            get { return State["doors"].Cast<JObject>(); }
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json");
            Server server = new Server(data);
            server.Start(port);
            Console.WriteLine("Access-control stand-in on http://127.0.0.1:{0}/{1}/", server.Port, server.WebRoot);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public Server Start(int port = 0)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            return this;
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                Request request = new Request(context.Request, WebRoot);
                Func<Request, Reply> handler;
                if (request.Path == null || !_routes.TryGetValue(request.Path, out handler))
                    reply = new Reply(404, "404 - Not Found: " + context.Request.Url.AbsolutePath);
                else
                    lock (_lock)
                        reply = handler(request);
            }
            catch (Exception ex)
            {
                reply = new Reply(500, ex.Message);
            }

            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                foreach (Cookie cookie in reply.Cookies)
                    context.Response.SetCookie(cookie);
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private static Reply ExtJs(bool success, object data, string errors = null)
        {
            return Reply.Json(new JObject { ["success"] = success, ["data"] = data == null ? null : JToken.FromObject(data), ["errorList"] = errors });
        }

        private Reply ForDevice(Request r, Func<Reply> answer)
        {
            string credential;
            if (!_devices.TryGetValue(r["DeviceId"] ?? "", out credential) || credential != r["Credential"])
                return ExtJs(false, null, "Unknown device or credential");
            return answer();
        }

        private Reply ForDoor(string id, Func<JObject, Reply> answer)
        {
            JObject door = Doors.FirstOrDefault(d => (string)d["id"] == id);
            return door == null ? ExtJs(false, null, "Unknown door " + id) : answer(door);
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

        private static JObject DoorModel(JObject door)
        {
            return new JObject(door.Properties().Where(p => p.Name != "locked" && p.Name != "doorStatus"));
        }

        private static JObject DoorStatus(JObject door)
        {
            return new JObject
            {
                ["id"] = door["id"],
                ["door"] = door["name"],
                ["controllerStatus"] = "Online",
                ["lockStatus"] = (bool)door["locked"] ? "true" : "false",
                ["doorStatus"] = door["doorStatus"]
            };
        }

        private Reply RequestAccess(Request r)
        {
            return ForDoor(r["doorId"], door =>
            {
                bool unlock = "true".Equals(r["unlockOnGrant"], StringComparison.OrdinalIgnoreCase);
                if (unlock)
                    door["locked"] = false;
                return ExtJs(true, new JObject { ["doorId"] = door["id"], ["granted"] = true, ["unlocked"] = unlock });
            });
        }

        private Reply PressButton(Request r)
        {
            JToken button = State["virtualButtons"].FirstOrDefault(b => (string)b["id"] == r["vbid"]);
            if (button == null)
                return ExtJs(false, null, "Unknown virtual button " + r["vbid"]);
            ButtonEvents.Add((string)button["name"]);
            return ExtJs(true, new JObject { ["buttonId"] = button["id"], ["name"] = button["name"] });
        }

        private JObject Operator(string username, string password)
        {
            return State["operators"].Cast<JObject>().FirstOrDefault(o => (string)o["username"] == username && (string)o["password"] == password);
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

        /// <summary>
        /// The devices subscribed for notifications.
        /// </summary>
        public ICollection<string> Subscriptions
        {
            get { return _subscriptions.Keys; }
        }
    }

    /// <summary>
    /// One request: its path under the web root, and its arguments from the query, a form body or a
    /// JSON body (whatever its content type says), looked up by name without regard to case or
    /// underscores, so "device_id" answers for DeviceId.
    /// </summary>
    public class Request
    {
        private readonly NameValueCollection _arguments;
        private readonly JObject _json;

        public Request(HttpListenerRequest request, string webRoot)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');
            if (path.StartsWith(webRoot + "/", StringComparison.OrdinalIgnoreCase))
                Path = path.Substring(webRoot.Length + 1).TrimEnd('/');
            Method = request.HttpMethod;
            Headers = request.Headers;
            Cookies = request.Cookies;
            _arguments = HttpUtility.ParseQueryString(request.Url.Query);
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                Body = reader.ReadToEnd();
            if (Body.TrimStart().StartsWith("{"))
                _json = JObject.Parse(Body);
            else
                _arguments.Add(HttpUtility.ParseQueryString(Body));
        }

        public string Path { get; private set; }
        public string Method { get; private set; }
        public string Body { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public CookieCollection Cookies { get; private set; }

        public JObject Json
        {
            get { return _json; }
        }

        public string this[string name]
        {
            get
            {
                if (_json != null)
                {
                    JProperty property = _json.Properties().FirstOrDefault(p => Same(p.Name, name));
                    if (property != null)
                        return property.Value.Type == JTokenType.Null ? null : property.Value.ToString();
                }
                return _arguments[name];
            }
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a.Replace("_", ""), b.Replace("_", ""), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class Reply
    {
        public Reply(byte[] body, string contentType, int status = 200)
        {
            Body = body;
            ContentType = contentType;
            Status = status;
        }

        public Reply(int status, string text) : this(Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8", status)
        {
        }

        public static Reply Json(JToken json)
        {
            return new Reply(Encoding.UTF8.GetBytes(json.ToString(Formatting.None)), "application/json; charset=utf-8");
        }

        public byte[] Body { get; private set; }
        public string ContentType { get; private set; }
        public int Status { get; private set; }
        public List<Cookie> Cookies { get; } = new List<Cookie>();
    }
}
