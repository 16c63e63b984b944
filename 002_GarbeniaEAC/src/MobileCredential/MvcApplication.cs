/*
 * Sets up the MVC app on start in a fixed order: logging, areas, global filters, routes, then the
 * heartbeat manager. Routes must be built before the manager, because the manager is created from
 * the heartbeat URLs collected during route generation.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Garbenia.EAC.MobileCredential
{
    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Turns on RequireHttps unless the RequireSSL setting parses as false. A missing or empty
        /// setting keeps the default, HTTPS on.
        /// </summary>
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            //Set if all communication is encrypted or not (Defaulting to True
            var requireSsl = true;
            try
            {
                var setting = System.Configuration.ConfigurationManager.AppSettings["RequireSSL"];
                // A missing or empty setting keeps HTTPS on. Otherwise MyConvert decides: "1" or
                // "true" keeps it on, while "false", "0" or an unparseable value such as "yes"
                // turns it off.
                requireSsl = string.IsNullOrEmpty(setting) || Classes.MyConvert.ToBoolean(setting);
            }
            catch { }

            if(requireSsl)
            {
                filters.Add(new RequireHttpsAttribute());
            }
            filters.Add(new HandleErrorAttribute());
        }

        public Controllers.AspNetHeartbeatManager HeartbeatManager { get; set; }

        public static Controllers.AspNetHeartbeatManager RegisterRoutes(System.Web.Routing.RouteCollection routes)
        {
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            var heartbeatUrls = new System.Collections.Generic.List<Controllers.HeartbeatUrl>();
            // The list is passed by ref and filled during route generation, before the manager is
            // built from it.
            Controllers.MobileBaseController.GenerateRoutes(ref routes, ref heartbeatUrls);

            return new Controllers.AspNetHeartbeatManager(heartbeatUrls);
        }

        protected void Application_Start()
        {
            // Runs first, so messages logged during route generation go to the configured log4net
            // appenders.
            ConfigureLogging();

            AreaRegistration.RegisterAllAreas();
            RegisterGlobalFilters(GlobalFilters.Filters);
            HeartbeatManager = RegisterRoutes(RouteTable.Routes);
            HeartbeatManager.Start();
        }

        private void ConfigureLogging()
        {
            log4net.Config.XmlConfigurator.Configure();
        }
    }
}
