// Stand-in for the remote access-control server that the web service (002) and the client library
// (003) call. The real server commands door controllers and is not rebuilt: this small HTTP program
// on 127.0.0.1 answers the paths the code calls (shared/API-ENDPOINTS.md) from the state it loads
// from state.json beside it and keeps in memory, and from what each request carries. Routes.cs holds
// the table of paths.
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
    public partial class Server
    {
        public const string SessionCookie = "ASP.NET_SessionId";

        /// <summary>
        /// What a signed-in path answers without a session: the sign-in page the client recognises.
        /// </summary>
        public const string SignInPage = "<html><head><title>Sign in</title></head><body><form method=\"post\" action=\"login/login.ashx\">"
            + "<input name=\"username\" /><input name=\"password\" type=\"password\" /></form></body></html>";

        /// <summary>
        /// What a path answers to a bearer token this server did not issue: its single sign-on page.
        /// </summary>
        public const string SsoSignInPage = "<!DOCTYPE html><html lang=\"en\"><head><title>SSO</title></head><body><div ng-if=\"model.loginWithDifferentAccountUrl\">"
            + "<a href=\"{{model.loginWithDifferentAccountUrl}}\">Use a different account</a></div></body></html>";

        private static readonly string[] Anonymous = { "CustomCredential/", "API/AnonymousAPI/", "login/", "connect/" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<Request, Reply>> _routes = new Dictionary<string, Func<Request, Reply>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, JObject> _sessions = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> _tokens = new Dictionary<string, JObject>();
        private readonly string _folder;
        private readonly object _lock = new object();

        public Server(string dataFile, string webRoot = "IntelliM")
        {
            _folder = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            State = JObject.Parse(File.ReadAllText(dataFile));
            WebRoot = webRoot;
            AddRoutes();
        }

        public JObject State { get; private set; }
        public string WebRoot { get; private set; }
        public int Port { get; private set; }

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

        /// <summary>
        /// Forgets every signed-in session, as the real server does when it restarts.
        /// </summary>
        public void EndSessions()
        {
            lock (_lock)
                _sessions.Clear();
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
                    {
                        request.Operator = SignedIn(request);
                        reply = request.Operator != null || Anonymous.Any(a => request.Path.StartsWith(a, StringComparison.OrdinalIgnoreCase)) ? handler(request)
                            : new Reply(Encoding.UTF8.GetBytes((request.Headers["Authorization"] ?? "").StartsWith("Bearer ") ? SsoSignInPage : SignInPage), "text/html");
                    }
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

        /// <summary>
        /// The operator a session cookie or a bearer token this server issued stands for.
        /// </summary>
        private JObject SignedIn(Request r)
        {
            JObject person;
            Cookie cookie = r.Cookies[SessionCookie];
            if (cookie != null && _sessions.TryGetValue(cookie.Value, out person))
                return person;
            string authorization = r.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer ") && _tokens.TryGetValue(authorization.Substring(7), out person))
                return person;
            return null;
        }

        private JObject Operator(string username, string password)
        {
            return Rows("operators", o => (string)o["username"] == username && (string)o["password"] == password).FirstOrDefault();
        }

        private Reply SignIn(Request r)
        {
            JObject person = Operator(r["username"], r["password"]);
            if (person == null)
                return new Reply(Encoding.UTF8.GetBytes(SignInPage), "text/html");
            string session = Guid.NewGuid().ToString("N");
            _sessions[session] = person;
            Reply reply = new Reply(200, "Signed in as " + person["username"]);
            reply.Cookies.Add(new Cookie(SessionCookie, session, "/"));
            return reply;
        }

        /// <summary>
        /// OAuth password grant for this server's operators, from a client it knows (its id and
        /// secret in a Basic header or in the form).
        /// </summary>
        private Reply Token(Request r)
        {
            string id = r["client_id"], secret = r["client_secret"];
            string basic = r.Headers["Authorization"] ?? "";
            if (basic.StartsWith("Basic "))
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6))).Split(':');
                id = HttpUtility.UrlDecode(pair[0]);
                secret = HttpUtility.UrlDecode(pair[1]);
            }
            if (!Rows("oauthClients").Any(c => (string)c["clientId"] == id && (string)c["clientSecret"] == secret))
                return new Reply(Encoding.UTF8.GetBytes("{\"error\":\"invalid_client\"}"), "application/json", 400);
            JObject person = r["grant_type"] == "password" ? Operator(r["username"], r["password"]) : null;
            if (person == null)
                return new Reply(Encoding.UTF8.GetBytes("{\"error\":\"invalid_grant\"}"), "application/json", 400);
            string token = Guid.NewGuid().ToString("N");
            _tokens[token] = person;
            return Reply.Json(new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = r["scope"] });
        }

        private JArray Rows(string name)
        {
            JArray rows = State[name] as JArray;
            if (rows == null)
                State[name] = rows = new JArray();
            return rows;
        }

        private IEnumerable<JObject> Rows(string name, Func<JObject, bool> where)
        {
            return Rows(name).Cast<JObject>().Where(where).ToList();
        }

        private JObject Row(string name, string id, string key = "id")
        {
            return id == null ? null : Rows(name).Cast<JObject>().FirstOrDefault(o => string.Equals((string)o[key], id, StringComparison.OrdinalIgnoreCase));
        }

        private JObject Add(string name, JObject row)
        {
            row["id"] = Rows(name).Select(o => (int)o["id"]).DefaultIfEmpty(0).Max() + 1;
            Rows(name).Add(row);
            return row;
        }

        private Reply Image(string file)
        {
            return new Reply(File.ReadAllBytes(Path.Combine(_folder, file)), "image/jpeg");
        }

        private static Reply ExtJs(bool success, object data, string errors = null)
        {
            return Reply.Json(new JObject { ["success"] = success, ["data"] = data == null ? null : JToken.FromObject(data), ["errorList"] = errors });
        }

        /// <summary>
        /// XML as the client's WebSerializer reads it: the payload under an element named Xml.
        /// </summary>
        private static Reply Xml(object data)
        {
            return new Reply(Encoding.UTF8.GetBytes(new Garbenia.EAC.AspNetJson.WebSerializer().Serialize(data, Garbenia.EAC.AspNetJson.SerializeFormat.Xml)), "text/xml");
        }

        private static JObject Collection(IEnumerable<JToken> items, int count)
        {
            return new JObject { ["items"] = new JArray(items), ["count"] = count };
        }

        /// <summary>
        /// Rows whose text holds "search", ordered by "dir" on the sort field, then "start" and
        /// "limit" as an ExtJs collection with the full count.
        /// </summary>
        private static JObject Page(IEnumerable<JToken> rows, Request r, string sort = "name")
        {
            List<JToken> list = rows.Where(row => string.IsNullOrEmpty(r["search"]) || ((JContainer)row).Descendants().OfType<JValue>()
                .Any(v => v.Type == JTokenType.String && ((string)v).IndexOf(r["search"], StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            list = "DESC".Equals(r["dir"], StringComparison.OrdinalIgnoreCase) ? list.OrderByDescending(row => row[sort] as JValue).ToList() : list.OrderBy(row => row[sort] as JValue).ToList();
            int start = int.TryParse(r["start"], out start) ? start : 0, limit = int.TryParse(r["limit"], out limit) && limit > 0 ? limit : list.Count;
            return Collection(list.Skip(start).Take(limit), list.Count);
        }

        /// <summary>
        /// Ids given as repeated arguments or a comma list ("doorids=1&amp;doorids=2" or "1,2").
        /// </summary>
        private static List<string> Ids(Request r, string name)
        {
            return (r[name] ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>
        /// Rows whose field is among the ids the argument gives, or every row when it gives none.
        /// </summary>
        private static Func<JObject, bool> Among(Request r, string argument, string field = "id")
        {
            List<string> ids = Ids(r, argument);
            return row => ids.Count == 0 || ids.Contains((string)row[field]);
        }

        /// <summary>
        /// The named arguments of a form, under camelCase names, leaving out those not sent.
        /// </summary>
        private static JObject Fields(Request r, params string[] names)
        {
            return new JObject(names.Where(n => r[n] != null).Select(n => new JProperty(Camel(n), r[n])));
        }

        /// <summary>
        /// A JSON body with its names in camelCase at every depth, as this server keeps its state.
        /// </summary>
        private static JToken Camel(JToken token)
        {
            JObject o = token as JObject;
            if (o != null)
                return new JObject(o.Properties().Select(p => new JProperty(Camel(p.Name), Camel(p.Value))));
            JArray a = token as JArray;
            return a != null ? new JArray(a.Select(Camel)) : token.DeepClone();
        }

        private static string Camel(string name)
        {
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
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
            Headers = request.Headers;
            Cookies = request.Cookies;
            _arguments = HttpUtility.ParseQueryString(request.Url.Query);
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                Body = reader.ReadToEnd();
            if (Body.TrimStart().StartsWith("{"))
                _json = JObject.Parse(Body);
            else if (!Body.TrimStart().StartsWith("["))
                _arguments.Add(HttpUtility.ParseQueryString(Body));
        }

        public string Path { get; private set; }
        public string Body { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public CookieCollection Cookies { get; private set; }

        /// <summary>
        /// The signed-in operator, or null.
        /// </summary>
        public JObject Operator { get; set; }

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
