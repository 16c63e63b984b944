/*
 * Output format, json by default; only "xml", in any case, maps to text/xml, and anything else
 * maps to application/json.
 */
using System;

namespace IntellimAccess.Api.Contracts
{
    public class FormatContract
    {
        public string Format { get; set; } = "json";
        public string ContentType => string.Equals(Format, "xml", StringComparison.CurrentCultureIgnoreCase) ? "text/xml" : "application/json";
    }
}
