/*
 * Builds MVC routes from controller methods by reflection and gathers heartbeat URLs along the
 * way. GenerateRoutes reads HttpActionAttribute and HeartbeatAttribute from each public method of
 * a controller type. It turns each routed method into a RouteItem, sorts the items so longer URL
 * templates come first and maps them into the RouteCollection the caller passes in. Heartbeat URLs
 * are built from BaseUrl, the virtual path, the controller name and the method name, and are
 * appended to the caller's list. GenerateRoutesUsingAspNetAttributes builds routes the same way
 * from the standard MVC verb and ActionName attributes, and collects no heartbeats.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    public abstract class BaseController : Controller
    {
        #region Log Stuff
        private static ILog _log = LogManager.GetLogger("");
        #endregion
        
        /// <summary>
        /// Resolves the loopback URL of this IIS site. It takes the first https binding, then the
        /// first http binding, then falls back to https port 443. It opens (and disposes) a
        /// ServerManager on every read.
        /// </summary>
        protected static string BaseUrl
        {
            get
            {
                var result = "https://localhost:443";

                var found = false;

                // The using declaration disposes the ServerManager when the getter returns,
                // whichever binding was found.
                using var mgr = new Microsoft.Web.Administration.ServerManager();
                var site = HostingEnvironment.SiteName;
                // If no site with this name is found, neither binding is tried and the https port
                // 443 default stands.
                var webApp = mgr.Sites[site];
                if (webApp != null)
                {
                    try
                    {
                        // First throws when no binding matches, so the catch is how a site without
                        // https falls through to the http attempt.
                        var port = webApp.Bindings.First(binding => binding.Protocol.ToLower() == "https").EndPoint.Port;
                        result = string.Format("https://localhost:{0}", port);
                        found = true;
                    }
                    catch (Exception)
                    {
                        _log.WarnFormat("No Binding for https");
                    }

                    // http is tried only when https failed, so a site with both bindings always
                    // resolves to its https port.
                    if (!found)
                    {
                        try
                        {
                            var port = webApp.Bindings.First(binding => binding.Protocol.ToLower() == "http").EndPoint.Port;
                            result = string.Format("http://localhost:{0}", port);
                        }
                        catch (Exception)
                        {
                            _log.WarnFormat("No Binding for http");
                        }
                    }
                }

                _log.InfoFormat("BaseUrl: {0}", result);
                return result;
            }
        }

        /// <summary>
        /// Appended directly after BaseUrl in heartbeat URLs, so it supplies the slash between the
        /// host and the controller name.
        /// </summary>
        protected static string MyWebAppName => HostingEnvironment.ApplicationVirtualPath;

        /// <summary>
        /// Uses each instance's runtime type, and every controller adds to the same route
        /// collection and heartbeat list.
        /// </summary>
        public static void GenerateRoutes(System.Collections.Generic.List<BaseController> controllers, ref RouteCollection routes, ref System.Collections.Generic.List<HeartbeatUrl> heartbeatUrls)
        {
            foreach (var c in controllers)
            {
                GenerateRoutes(c.GetType(), ref routes, ref heartbeatUrls);
            }
        }
        /// <summary>
        /// For callers that need only routes; the heartbeat URLs collected here are discarded.
        /// </summary>
        public static void GenerateRoutes(System.Collections.Generic.List<BaseController> controllers, ref RouteCollection routes)
        {
            var heartbeatUrls = new System.Collections.Generic.List<HeartbeatUrl>();
            GenerateRoutes(controllers, ref routes, ref heartbeatUrls);
        }

        /// <summary>
        /// Maps routes for one controller type, e.g. DoorController gives the prefix "Door". A null
        /// type returns the collection unchanged. Replace removes every "Controller" in the name,
        /// not just a trailing one.
        /// </summary>
        public static RouteCollection GenerateRoutes(Type type, ref RouteCollection routes, ref System.Collections.Generic.List<HeartbeatUrl> heartbeatUrls)
        {
            var routeItems = new System.Collections.Generic.List<RouteItem>();
            if (type == null) return routes;
            var typeName = type.Name.Replace("Controller", "");
            // GetMethods returns public methods, including inherited ones, so base class actions
            // marked with the attributes are routed as well.
            foreach (MethodInfo method in type.GetMethods())
            {
                if (method == null) continue;

                var attributes = method.GetCustomAttributes(true);

                IEnumerable<object> heartbeats = null;
                try
                {
                    heartbeats = attributes.Where(t => t is HeartbeatAttribute);
                }
                catch { }
                if (heartbeats.Count() > 0)
                {
                    foreach (HeartbeatAttribute h in heartbeats)
                    {
                        // BaseUrl is read again for every heartbeat, so each one opens its own
                        // ServerManager.
                        var heartbeatUrl = BaseUrl + MyWebAppName + "/" + typeName + "/" + method.Name;

                        heartbeatUrls.Add(new HeartbeatUrl { Url = heartbeatUrl, DelaySeconds = h.DelaySeconds });
                    }
                }

                IEnumerable<object> paths = null;
                try
                {
                    paths = attributes.Where(t => t is HttpActionAttribute);
                }
                catch { }

                // Methods with no HttpActionAttribute get no route.
                if (paths.Count() == 1)
                {
                    var path = string.Empty;
                    var verb = string.Empty;
                    var localUrl = string.Empty;
                    foreach (HttpActionAttribute p in paths)
                    {
                        // Path is relative to the controller name; with no Path the method name is
                        // used, e.g. Unlock gives "Door/Unlock".
                        localUrl = typeName + "/" + (p.Path ?? method.Name);
                        // The test ignores case, so "{ID}" also counts as an id segment. Otherwise
                        // an optional id is added: "Door/Unlock" becomes "Door/Unlock/{id}", and
                        // "Door/list/" becomes "Door/list/{id}" because the trailing slash is
                        // trimmed first.
                        if (!localUrl.ToLower().Contains("{id}"))
                        {
                            path = localUrl.TrimEnd('/') + "/{id}";
                        }
                        else
                        {
                            path = localUrl;
                        }
                        verb = p.HttpVerb;
                        break;
                    }
                    //string name, string url, object defaults, object constraints
                    routeItems.Add(new RouteItem(verb + typeName + method.Name
                        , path
                        , new { controller = typeName, action = method.Name, id = UrlParameter.Optional }
                        , new { HttpMethods = new HttpMethodConstraint(verb) }
                    ));
                }
            }

            // Sorts by descending URL length so longer, more specific templates are registered
            // first. Routing tries routes in registration order, so "Door/Unlock/{id}" is matched
            // before "Door/{id}". List.Sort is not stable, so routes of equal length may be
            // registered in any order.
            routeItems.Sort(delegate (RouteItem me, RouteItem you) { return you.Url.Length.CompareTo(me.Url.Length); });
            foreach (var ri in routeItems)
            {
                // The HttpMethods constraint makes each route match only its own verb, so one URL
                // can map to different actions for GET and POST.
                routes.MapRoute(ri.Name, ri.Url, ri.Defaults, ri.Constraints);
            }

            return routes;
        }

        /// <summary>
        /// Routes from MVC attributes. The first verb attribute found wins, in the order GET, PUT,
        /// POST, DELETE. A method with none of them gets no route.
        /// </summary>
        public static RouteCollection GenerateRoutesUsingAspNetAttributes(Type type, ref RouteCollection routes)
        {
            var routeItems = new System.Collections.Generic.List<RouteItem>();
            if (type == null) return routes;
            var typeName = type.Name.Replace("Controller", "");
            foreach (MethodInfo method in type.GetMethods())
            {
                if (method == null) continue;
                
                var attributes = method.GetCustomAttributes(true);
                var httpMethod = string.Empty;

                #region Check Method Type
                try
                {
                    // First throws when the attribute is absent; the empty catch leaves httpMethod
                    // empty so the next verb is checked.
                    var find = attributes.First(t => t is System.Web.Mvc.HttpGetAttribute);
                    httpMethod = "GET";
                }
                catch { }
                try
                {
                    if (string.IsNullOrEmpty(httpMethod))
                    {
                        var find = attributes.First(t => t is System.Web.Mvc.HttpPutAttribute);
                        httpMethod = "PUT";
                    }
                }
                catch { }
                try
                {
                    if (string.IsNullOrEmpty(httpMethod))
                    {
                        var find = attributes.First(t => t is System.Web.Mvc.HttpPostAttribute);
                        httpMethod = "POST";
                    }
                }
                catch { }
                try
                {
                    if (string.IsNullOrEmpty(httpMethod))
                    {
                        var find = attributes.First(t => t is System.Web.Mvc.HttpDeleteAttribute);
                        httpMethod = "DELETE";
                    }
                }
                catch { }                
                #endregion

                if (!string.IsNullOrEmpty(httpMethod))
                {
                    var url = method.Name;
                    try
                    {
                        // Without ActionName the method name is the path; either way the controller
                        // name comes first, as in GenerateRoutes.
                        url = ((System.Web.Mvc.ActionNameAttribute)attributes.First(t => t is System.Web.Mvc.ActionNameAttribute)).Name;
                    }
                    catch { }
                    // ActionName changes only the URL; the route's action value stays the method
                    // name.
                    url = typeName + "/" + url;
                    var methodPath = string.Empty;
                    var verb = string.Empty;
                    if (!url.ToLower().Contains("{id}"))
                    {
                        methodPath = url.TrimEnd('/') + "/{id}";
                    }
                    else
                    {
                        methodPath = url;
                    }
                    verb = httpMethod;
                    //string name, string url, object defaults, object constraints
                    routeItems.Add(new RouteItem(verb + typeName + method.Name
                        , methodPath
                        , new { controller = typeName, action = method.Name, id = UrlParameter.Optional }
                        , new { HttpMethods = new HttpMethodConstraint(verb) }
                    ));
                }
            }

            // Same longest-first ordering as in GenerateRoutes, for the same matching reason.
            routeItems.Sort(delegate (RouteItem me, RouteItem you) { return you.Url.Length.CompareTo(me.Url.Length); });
            foreach (var ri in routeItems)
            {
                routes.MapRoute(ri.Name, ri.Url, ri.Defaults, ri.Constraints);
            }

            return routes;
        }
    }

    /// <summary>
    /// Holds one route's arguments until sorting, then they are passed unchanged to MapRoute.
    /// Defaults and Constraints are anonymous objects.
    /// </summary>
    public class RouteItem
    {
        public RouteItem() { }
        public RouteItem(string name, string url, object defaults, object constraints) : this()
        {
            Name = name;
            Url = url;
            Defaults = defaults;
            Constraints = constraints;
        }

        public string Name { get; set; }
        public string Url { get; set; }
        public object Defaults { get; set; }
        public object Constraints { get; set; }
    }
}
