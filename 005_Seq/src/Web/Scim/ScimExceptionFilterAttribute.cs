/*
 * Converts exceptions from SCIM actions into SCIM error responses built by ScimResponse.Error.
 * ScimException, BadRequestException and DocumentConflictException keep their message, with
 * conflicts mapped to 409. Any other exception is logged with a fresh token and answered with a
 * 500 that reveals only the token. Aborted requests are left unhandled.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.AspNetCore.Mvc.Filters;
using Seq.Metastore;
using Serilog;

namespace Seq.Web.Scim;

[AttributeUsage(AttributeTargets.Class)]
class ScimExceptionFilterAttribute : ExceptionFilterAttribute
{
    public override void OnException(ExceptionContext context)
    {
        // A cancelled request does not need an error response: the client
        // is no longer listening.
        if (context.Exception is OperationCanceledException &&
            context.HttpContext.RequestAborted.IsCancellationRequested)
        {
            // ExceptionHandled stays false here, so the cancellation keeps propagating.
            return;
        }

        string? detail = null;
        JsonResponse response;

        switch (context.Exception)
        {
            case ScimException scimException:
                detail = scimException.Message;
                response = ScimResponse.Error(scimException.StatusCode, scimException.ScimType, detail);
                break;
            case BadRequestException badRequestException:
                detail = badRequestException.Message;
                response = ScimResponse.Error(badRequestException.StatusCode, null, detail);
                break;
            case DocumentConflictException conflictException:
                detail = conflictException.Message;
                response = ScimResponse.Error(HttpStatusCode.Conflict, null, detail);
                break;
            default:
                // The "n" format gives 32 hex digits without hyphens. The same token goes into the
                // log event's ErrorToken property and into the response detail, which lets a
                // reported error be matched to its log entry.
                var errorToken = Guid.NewGuid().ToString("n");
                Log.ForContext<ScimExceptionFilterAttribute>()
                    .ForContext("ErrorToken", errorToken)
                    .Error(context.Exception, "SCIM request handling failed");
                detail = $"An internal error occurred (token: {errorToken}).";
                response = ScimResponse.Error(HttpStatusCode.InternalServerError, null, detail);
                break;
        }

        // The detail is also tagged on the current trace activity, if one exists.
        Activity.Current?.AddTag("ErrorResponse", detail);
        context.Result = response;
        // Marking the exception handled makes MVC execute Result instead of rethrowing.
        context.ExceptionHandled = true;
    }
}
