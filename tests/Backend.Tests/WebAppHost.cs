/*
 * Runs the web application inside ASP.NET in a separate application domain, so tests can send it
 * requests without a network listener. Create builds a fresh application root next to the test
 * binaries. It copies the web project's bin assemblies and then the test output, copies
 * Global.asax, and rewrites the port setting in Web.config to the given port before asking
 * ApplicationHost for a host object in the new domain. Send wraps a verb, path, form and HTTPS
 * flag in a SimpleWorkerRequest subclass, hands it to HttpRuntime and waits for EndOfRequest. That
 * call collects the status, content type, Location and body into a WebReply, which is serializable
 * so it can cross back to the calling domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace Backend.Tests
{
    /// <summary>
    /// Hosts the web service (002) in Mono's ASP.NET, in its own application domain, from a copy of
    /// its root (Global.asax, Web.config with the stand-in's port, bin/) under /MobileCredential.
    /// </summary>
    public class WebAppHost : MarshalByRefObject
    {
        /// <summary>
        /// Any earlier webapp folder is deleted first so that files from a previous run cannot be
        /// picked up. Files already copied are skipped, so when the app's bin and the test output
        /// hold the same file name, the app's copy wins.
        /// </summary>
        public static WebAppHost Create(int standInPort)
        {
            string app = Folder("WebAppRoot");
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webapp");
            if (Directory.Exists(root))
                Directory.Delete(root, true);
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            // The app's own bin, then the tests' assemblies, which ASP.NET scans as the app's too.
            foreach (string file in Directory.GetFiles(Path.Combine(app, "bin"), "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.*")))
                if (!File.Exists(Path.Combine(root, "bin", Path.GetFileName(file))))
                    File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            File.Copy(Path.Combine(app, "Global.asax"), Path.Combine(root, "Global.asax"));
            // Only this exact text, with the shipped port value, is replaced. If Web.config
            // spelled the setting differently, Replace would change nothing and the app would keep
            // its own port.
            File.WriteAllText(Path.Combine(root, "Web.config"), File.ReadAllText(Path.Combine(app, "Web.config"))
                .Replace("\"IntelliMAccess_Port\" value=\"8090\"", "\"IntelliMAccess_Port\" value=\"" + standInPort + "\""));
            // CreateApplicationHost makes a new domain rooted at root under the virtual path
            // /MobileCredential. It returns a proxy to a WebAppHost built there, which
            // MarshalByRefObject allows, so later Send calls run inside that domain.
            return (WebAppHost)ApplicationHost.CreateApplicationHost(typeof(WebAppHost), "/MobileCredential", root);
        }

        /// <summary>
        /// A folder of the project that the test project's build names (see its csproj).
        /// </summary>
        public static string Folder(string key)
        {
            // Reads an AssemblyMetadata attribute on the test assembly, and Single throws if the
            // key is absent or repeated. A relative value resolves against the current directory.
            return Path.GetFullPath(typeof(WebAppHost).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value);
        }

        public override object InitializeLifetimeService()
        {
            // A null lease never expires, so the proxy stays usable however long the tests that
            // share it run.
            return null;
        }

        /// <summary>
        /// Sends one request (a path under the application, such as "Credential/Version?a=1") through ASP.NET and returns the status, content type and body.
        /// </summary>
        public WebReply Send(string verb, string pathAndQuery, string form = null, bool secure = true)
        {
            // Splits at the first ? only, so a query may itself contain ?. With no ? the query is
            // empty.
            string[] parts = pathAndQuery.Split(new[] { '?' }, 2);
            Request request = new Request(verb, parts[0], parts.Length > 1 ? parts[1] : "", form, secure);
            HttpRuntime.ProcessRequest(request);
            // The request may finish on another thread, so Send blocks on Done. After 60 seconds
            // without EndOfRequest, it calls EndOfRequest itself to capture whatever output has
            // arrived.
            if (!request.Done.WaitOne(60000)) request.EndOfRequest();
            return request.Reply;
        }

        /// <summary>
        /// Adds the verb, body and HTTPS flag that SimpleWorkerRequest does not take. It captures
        /// the response in Reply and a memory buffer instead of the StringWriter given to the base.
        /// </summary>
        private class Request : SimpleWorkerRequest
        {
            private readonly string _verb;
            private readonly byte[] _body;
            private readonly bool _secure;
            private readonly MemoryStream _output = new MemoryStream();

            public Request(string verb, string page, string query, string form, bool secure)
                : base(page, query, new StringWriter())
            {
                _verb = verb;
                // A null form becomes an empty body, so Content-Length reports 0 and no form
                // content type is claimed.
                _body = Encoding.UTF8.GetBytes(form ?? "");
                _secure = secure;
            }

            public System.Threading.ManualResetEvent Done { get; } = new System.Threading.ManualResetEvent(false);
            public WebReply Reply { get; } = new WebReply();

            public override string GetHttpVerbName() { return _verb; }
            public override bool IsSecure() { return _secure; }
            public override byte[] GetPreloadedEntityBody() { return _body; }
            /// <summary>
            /// Reporting the whole body as preloaded means ASP.NET never asks to read more of it.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            public override string GetKnownRequestHeader(int index)
            {
                // The form content type is claimed only when a body exists, so ASP.NET parses POST
                // fields into Request.Form. Requests without a body fall back to the base header.
                if (index == HeaderContentType && _body.Length > 0) return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength) return _body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; }

            public override void SendKnownResponseHeader(int index, string value)
            {
                if (index == HeaderContentType) Reply.ContentType = value;
                if (index == HeaderLocation) Reply.Location = value;
            }

            /// <summary>
            /// Content-Type and Location may arrive by name as well as by index, so both paths fill
            /// the same Reply fields.
            /// </summary>
            public override void SendUnknownResponseHeader(string name, string value)
            {
                if (name == "Content-Type") Reply.ContentType = value;
                if (name == "Location") Reply.Location = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length) { _output.Write(data, 0, length); }

            public override void EndOfRequest()
            {
                // Reply is filled before Done is set, so the waiting Send sees the complete bytes.
                Reply.Bytes = _output.ToArray();
                Done.Set();
            }
        }
    }

    [Serializable]
    public class WebReply
    {
        /// <summary>
        /// Stays 200 when SendStatus is never called for a reply.
        /// </summary>
        public int Status { get; set; } = 200;
        public string ContentType { get; set; }
        public string Location { get; set; }
        public byte[] Bytes { get; set; }
        public string Text { get { return Encoding.UTF8.GetString(Bytes); } }
    }
}
