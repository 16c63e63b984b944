// Stand-in for the HttpServer web-server library's exceptions (the library is not served): the
// three that ApiBase throws, each made from a message and carrying the HTTP status it stands for.
using System;
using System.Net;

namespace HttpServer.Exceptions
{
    public class HttpException : Exception
    {
        public HttpException(HttpStatusCode code, string message) : base(message)
        {
            HttpStatusCode = code;
        }

        public HttpStatusCode HttpStatusCode { get; private set; }
    }

    public class UnauthorizedException : HttpException
    {
        public UnauthorizedException(string message) : base(HttpStatusCode.Unauthorized, message) { }
    }

    public class InternalServerException : HttpException
    {
        public InternalServerException(string message) : base(HttpStatusCode.InternalServerError, message) { }
    }

    public class NotFoundException : HttpException
    {
        public NotFoundException(string message) : base(HttpStatusCode.NotFound, message) { }
    }
}
