using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;
using Seq.Data;
using Seq.Data.Inputs;
using Seq.Server.Features.Settings;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Seq.Server.Web.Security;

class JsonPostVerificationFilter : IActionFilter
{
	SystemSettings _systemSettings;

	public JsonPostVerificationFilter(SystemSettings systemSettings)
	{
		_systemSettings = systemSettings;
	}

	/// <summary>
	/// Rejects POSTs without a JSON content type, because browsers cannot send cross-site JSON
	/// without a preflight.
	/// </summary>
	public void OnActionExecuting(ActionExecutingContext context)
	{
		// Skip the check if strong authentication is disabled.
		if (!_systemSettings.Current.IsAuthenticationEnabled)
		{
			return;
		}

		// NB: restricted endpoints can be bypassed with an API key.
		if (context.HttpContext.Request.Method == HttpMethods.Post &&
			IsRestrictedEndpoint(context.HttpContext.Request.Path, context.ActionDescriptor) &&
			!IsAuthenticatedViaApiKey(context.HttpContext) &&
			!IsJsonMediaType(context.HttpContext.Request))
		{
			// Ingestion paths, actions marked AllowInsecureCsrfPost and API-key principals are
			// exempt, as is every request when authentication is off.
			throw new BadRequestException("The request must carry the `application/json` content type.", HttpStatusCode.BadRequest);
		}
	}

	public void OnActionExecuted(ActionExecutedContext context)
	{
	}

	static bool IsJsonMediaType(HttpRequest request)
	{
		// Parameters such as charset are ignored, so "application/json; charset=utf-8" passes. A
		// malformed header makes Parse throw.
		return request.ContentType != null && MediaTypeHeaderValue.Parse(request.ContentType).MediaType.Equals("application/json", StringComparison.InvariantCultureIgnoreCase);
	}

	// All POST endpoints are considered mutable. We can put an exception here to exclude specific POST endpoints from
	// this serverwide CSRF protection.
	static bool IsRestrictedEndpoint(PathString path, ActionDescriptor action)
	{
		return
			!ApiConstants.IsIngestionPath(path) &&
			!action.EndpointMetadata.OfType<AllowInsecureCsrfPost>().Any();
	}

	static bool IsAuthenticatedViaApiKey(HttpContext context)
	{
		return context.GetCurrentPrincipal() is ApiKey;
	}
}
