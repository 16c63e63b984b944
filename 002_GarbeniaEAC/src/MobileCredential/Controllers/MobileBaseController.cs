/*
 * Base class for the mobile controllers. It holds the access service connection settings, derives
 * the service base address from them and posts requests to that address. Settings are read from
 * application settings at construction and again before each request. The static GenerateRoutes
 * hands every type in the executing assembly to BaseController.GenerateRoutes, together with the
 * shared route and heartbeat lists.
 */
using System;
using System.Net;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using Garbenia.EAC.MobileCredential.Classes;
using IntellimAccess.Api;
using log4net;
using Garbenia.EAC.AspNetJson;
using System.Reflection;
using System.Web.Routing;
using IntellimAccess.Api.Contracts;
using System.Collections.Generic;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    public class MobileBaseController : Controller
    {
        protected IntellimAccessApi _api;
        private ILog _logfile;

        public MobileBaseController()
        {
            _api = new IntellimAccessApi();
            // The logger is named after the concrete type, for example "CredentialController", not
            // after this base class.
            _logfile = LogManager.GetLogger(this.GetType().Name);
            _logfile.Info("Started");

            GetIASpecifications();
        }

        public ActionResult Index()
        {
            ViewBag.Message = "Welcome to the garbenia Credential Proxer Server Administration Console.  Which hasn't been implemented yet!";

            return View();
        }


        /// <summary>
        /// Each setting falls back to the literal in its catch block only when reading or assigning
        /// it throws.
        /// </summary>
        protected void GetIASpecifications()
        {
            try
            {
                _api.Hostname = System.Configuration.ConfigurationManager.AppSettings["IntelliMAccess_Hostname"];
            }
            catch
            {
                _api.Hostname = "localhost";
            }
            try
            {
                string strUseSsl = System.Configuration.ConfigurationManager.AppSettings["IntelliMAccess_SSL"];
                _api.UseSSL = MyConvert.ToBoolean(strUseSsl);
            }
            catch
            {
                _api.UseSSL = false;
            }
            try
            {
                _api.WebRoot = System.Configuration.ConfigurationManager.AppSettings["IntelliMAccess_Webroot"];
            }
            catch
            {
                _api.WebRoot = "Intellim";
            }
            try
            {
                _api.Port = System.Configuration.ConfigurationManager.AppSettings["IntelliMAccess_Port"];
            }
            catch
            {
                _api.Port = "80";
            }
        }

        /// <summary>
        /// Reloads the settings, posts the arguments with a fresh cookie container, and wraps the
        /// raw reply text without parsing it.
        /// </summary>
        protected AspNetJson.AspNetJson MakeRequest(string uri, string arguments)
        {
            GetIASpecifications();

            CookieContainer container = new CookieContainer();
            string r = Http.HttpPost(uri, arguments, container);

            AspNetJson.AspNetJson response = new AspNetJson.AspNetJson(r);
            Logfile.DebugFormat("Response: {0}", response);
            return response;
        }

       public string UriBase
        {
            get
            {
                return string.Format("{0}://{1}:{2}/{3}",
                    _api.UseSSL ? "https" : "http",
                    _api.Hostname,
                    _api.Port,
                    _api.WebRoot);
            }
        }

        protected ILog Logfile
        {
            get { return _logfile; }
        }

        /// <summary>
        /// The same route collection and heartbeat list are passed by reference for every type, in
        /// the order the assembly returns its types.
        /// </summary>
        public static void GenerateRoutes(ref RouteCollection routes, ref List<HeartbeatUrl> heartbeatUrls)
        {
            Type[] classList = Assembly.GetExecutingAssembly().GetTypes();

            foreach (Type type in classList)
            {
                BaseController.GenerateRoutes(type, ref routes, ref heartbeatUrls);
            }
        }
    }
}
