/*
 * Carries the HTTP status and optional SCIM error keyword that ScimExceptionFilterAttribute turns
 * into a SCIM error body, with the message as the detail.
 */
using System.Net;

namespace Seq.Web.Scim;

class ScimException : Exception
{
    public ScimException(
        HttpStatusCode statusCode,
        string? scimType,
        string detail,
        Exception? innerException = null) : base(detail, innerException)
    {
        StatusCode = statusCode;
        ScimType = scimType;
    }

    /// <summary>
    /// Shorthand for errors that carry no scimType keyword.
    /// </summary>
    public ScimException(HttpStatusCode statusCode, string detail)
        : this(statusCode, null, detail)
    {
    }

    public HttpStatusCode StatusCode { get; }

    public string? ScimType { get; }
}
