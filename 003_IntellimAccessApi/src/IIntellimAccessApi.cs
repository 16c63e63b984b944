/*
 * Declares the contract for a client of a remote web API: connection settings, read-only accessors
 * grouped by area, and one request method per HTTP verb. A second interface repeats only the
 * connection settings.
 */
using System;
using System.Net;
using System.Web;
using WebSerializer;

using Contracts = IntellimAccess.Api.Contracts;
using SsoHelper;

namespace IntellimAccess.Api
{
    public interface IIntellimAccessApi
    {
        string Hostname { get; set; }
        string WebRoot { get; set; }
        /// <summary>
        /// Port is held as a string, not a number.
        /// </summary>
        string Port { get; set; }
        bool UseSSL { get; set; }
        SsoApiConfiguration SsoConfig { get; set; }
        Doors Doors { get; }
        Version Version { get; }
        People People { get; }
        Events Events { get; }
        Email Email { get; }
        Zones Zones { get; }
        Behaviors Behaviors { get; }
        Groups Groups { get; }
        Persistence Persistence { get; }
        Peripherals Peripherals { get; }
        IASystem System { get; }
        Users Users { get; }
        Customers Customers { get; }
        Video Video { get; }

        /// <summary>
        /// Each verb method takes a URI, a user and password, a cookie container and an access
        /// token that defaults to null, and returns a string.
        /// </summary>
        string Post(string uri, string user, string pass, CookieContainer cookies, string accessToken = null);
        string Get(string uri, string user, string pass, CookieContainer cookies, string accessToken = null);
        string Put(string uri, string user, string pass, CookieContainer cookies, string accessToken = null);
        string Delete(string uri, string user, string pass, CookieContainer cookies, string accessToken = null);
    }

    /// <summary>
    /// Holds the same five connection settings as the first interface, with none of its accessors
    /// or request methods.
    /// </summary>
    public interface IIntellimApiConfig
    {
        string Hostname { get; set; }
        string WebRoot { get; set; }
        string Port { get; set; }
        bool UseSSL { get; set; }
        SsoApiConfiguration SsoConfig { get; set; }
    }
}
