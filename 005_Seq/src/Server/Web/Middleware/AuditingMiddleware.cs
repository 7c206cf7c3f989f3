/*
 * Wraps the rest of the request pipeline and writes an audit entry when a BadRequestException with
 * a forbidden, conflict or internal-server-error status escapes it, except on ingestion paths. The
 * exception is always rethrown, so whatever handles it further out still produces the response.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Net;
using System.Threading.Tasks;
using Seq.Data.Inputs;
using Seq.Server.Features.Audit;

namespace Seq.Server.Web.Middleware;

class AuditingMiddleware
{
    readonly RequestDelegate _next;
    readonly IAuditLog _auditLog;

    public AuditingMiddleware(RequestDelegate next, IAuditLog auditLog)
    {
        _next = next;
        _auditLog = auditLog;
    }

    public async Task Invoke(HttpContext httpContext)
    {
        if (httpContext == null)
        {
            throw new ArgumentNullException(nameof(httpContext));
        }

        try
        {
            await _next(httpContext);
        }
        catch (BadRequestException ex) when (ex.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict && !ApiConstants.IsIngestionPath(httpContext.Request.Path))
        {
            // The empty configuration callback adds no extra audit properties. Conflict and
            // forbidden statuses share the PermissionDenied entry.
            AuditOperation.Advise(_auditLog, httpContext.GetCurrentPrincipal(), "Integrity", "PermissionDenied", ex, a => { },
                "Attempt to perform an action that is forbidden by access control policy");
            // A bare throw keeps the original stack trace and leaves the error response to outer
            // handling.
            throw;
        }
        catch (BadRequestException ex) when (ex.StatusCode == HttpStatusCode.InternalServerError && !ApiConstants.IsIngestionPath(httpContext.Request.Path))
        {
            AuditOperation.Advise(_auditLog, httpContext.GetCurrentPrincipal(), "Integrity", "InternalServerError", ex, a => { },
                "An internal error occurred in the Seq server");
            throw;
        }
    }
}
