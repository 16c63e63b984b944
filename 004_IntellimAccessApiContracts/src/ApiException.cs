/*
 * Exception that carries a numeric error code; its message is HTML-encoded before it reaches the
 * base Exception.
 */
using System;
using System.Web;

namespace IntellimAccess.Api.Contracts
{
    public class ApiException : Exception
    {
        public int errorCode;

        public ApiException(int err, string message = null)
        : base(HttpUtility.HtmlEncode(message))
        {
            errorCode = err;
        }
    }
}
