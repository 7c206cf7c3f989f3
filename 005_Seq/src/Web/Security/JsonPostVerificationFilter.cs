/*
 * Rejects POST requests whose content type is not application/json while authentication is
 * enabled. Ingestion paths, actions marked with WeakenCsrfContentTypeRestriction and API-key
 * callers are exempt. A browser form post cannot carry application/json, so these actions can't be
 * reached by a plain form submission.
 */
using System.Linq;
using System.Net;
using Seq.Data.Inputs;
using Seq.Features.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;

namespace Seq.Web.Security;

class JsonPostVerificationFilter(SystemSettings systemSettings) : IActionFilter
{
    private SystemSettings _systemSettings = systemSettings;

    public void OnActionExecuting(ActionExecutingContext context)
    {
        // No checks apply when authentication is disabled.
        if (!_systemSettings.Current.IsAuthenticationEnabled)
            return;

        // Rejection needs all four conditions to hold. The cheap method comparison runs first, and
        // the content type is parsed only for restricted POSTs from principals that are not API
        // keys.
        if (context.HttpContext.Request.Method == HttpMethods.Post && IsRestrictedEndpoint(context.HttpContext.Request.Path, context.ActionDescriptor) && !IsAuthenticatedViaApiKey(context.HttpContext) && !IsJsonMediaType(context.HttpContext.Request))
            throw new BadRequestException("The request must carry the `application/json` content type.", HttpStatusCode.BadRequest);
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }

    private static bool IsJsonMediaType(HttpRequest request)
    {
        if (request.ContentType == null)
            return false;

        // Parameters are ignored and case doesn't matter, so "Application/JSON; charset=utf-8"
        // passes. A "text/plain" value fails, as does a missing header.
        return MediaTypeHeaderValue.Parse(request.ContentType)
            .MediaType
            .Equals("application/json", StringComparison.InvariantCultureIgnoreCase);
    }

    private static bool IsRestrictedEndpoint(PathString path, ActionDescriptor action)
    {
        // The exemption is read from endpoint metadata, so placing the marker attribute on the
        // action is enough.
        return !ApiConstants.IsIngestionPath(path) &&
               !action.EndpointMetadata.OfType<WeakenCsrfContentTypeRestriction>().Any();
    }

    static bool IsAuthenticatedViaApiKey(HttpContext context)
    {
        return context.GetCurrentPrincipal() is ApiKey;
    }

}
