/*
 * An exception that carries a message and an HTTP status, which defaults to 400. ValidateId raises
 * it with 404.
 */
using System;
using System.Net;

namespace Seq.Web;

class BadRequestException : Exception
{
    public BadRequestException(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest) : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode StatusCode { get; }
}
