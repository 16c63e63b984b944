/*
 * Declares a method's HTTP verb and optional path for GenerateRoutes. The path is relative to the
 * controller name and gets "/{id}" added unless it already contains it. With no path the method
 * name is used, and with no verb GET is used.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;

namespace Garbenia.EAC.MobileCredential.Controllers
{
    [AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
    public class HttpActionAttribute : Attribute
    {
        public HttpActionAttribute(string httpVerb, string path)
        {
            Path = path;
            HttpVerb = httpVerb;
        }

        public HttpActionAttribute(string httpVerb)
        {
            Path = null;
            HttpVerb = httpVerb;
        }

        public HttpActionAttribute()
        {
            Path = null;
            HttpVerb = "GET";
        }

        public string Path { get; set; }
        public string HttpVerb { get; set; }
    }
}
