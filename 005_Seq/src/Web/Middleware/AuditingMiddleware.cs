/*
 * Lets each request run through the rest of the pipeline, and audits a `BadRequestException`
 * carrying Forbidden, Conflict or InternalServerError as it passes back out. Requests to ingestion
 * paths are left out. The exception is always rethrown, so auditing never changes the response.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Serilog.Context;
using Seq.Features.Audit;

namespace Seq.Web.Middleware;

class AuditingMiddleware
{
    readonly RequestDelegate _next;
    readonly IAuditLog _auditLog;

    public AuditingMiddleware(
        RequestDelegate next,
        IAuditLog auditLog)
    {
        _next = next;
        _auditLog = auditLog;
    }

    public async Task Invoke(HttpContext httpContext)
    {
        if (httpContext == null) throw new ArgumentNullException(nameof(httpContext));

        try
        {
            // Exceptions from any later middleware or controller arrive here; only those matched
            // by the filters below are audited.
            await _next(httpContext);
        }
        catch (BadRequestException br)
            when (br.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Conflict && 
                          !ApiConstants.IsIngestionPath(httpContext.Request.Path))
        {
            // Conflict is recorded under the same `PermissionDenied` event as Forbidden; the empty
            // delegate adds no extra properties.
            AuditOperation.Advise(_auditLog, httpContext.GetCurrentPrincipal(),
                "Integrity", "PermissionDenied", br,
                _ => {},
                "Attempt to perform an action that is forbidden by access control policy");
            // A bare rethrow keeps the original stack trace and leaves the response to outer
            // handlers.
            throw;
        }
        catch (BadRequestException br)
            when (br.StatusCode is HttpStatusCode.InternalServerError && 
                  !ApiConstants.IsIngestionPath(httpContext.Request.Path))
        {
            AuditOperation.Advise(_auditLog, httpContext.GetCurrentPrincipal(),
                "Integrity", "InternalServerError", br,
                _ => {},
                "An internal error occurred in the Seq server");
            throw;
        }
    }
}
