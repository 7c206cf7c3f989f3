/*
 * Adds a Strict-Transport-Security header to every response. The header value is built once at
 * construction from the configured max-age and optional includeSubDomains flag, and construction
 * throws when HSTS is not enabled.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Seq.Config;

namespace Seq.Server.Web.Middleware;

class HstsMiddleware
{
	readonly RequestDelegate _next;
	readonly string _hstsHeaderContent;

	public HstsMiddleware(RequestDelegate next, SeqConfig config)
	{
		if (config == null) throw new ArgumentNullException(nameof(config));

		_next = next ?? throw new ArgumentNullException(nameof(next));

		if (!config.Api.WillEnableHsts())
		{
			throw new InvalidOperationException("The HSTS middleware should only be added when HSTS is enabled.");
		}

		_hstsHeaderContent = $"max-age={config.Api.HstsMaxAge}";
		if (config.Api.HstsIncludeSubDomains)
		{
			_hstsHeaderContent += "; includeSubDomains";
		}
	}

	public async Task Invoke(HttpContext context)
	{
		// OnStarting runs just before headers are sent, so responses produced further down the
		// pipeline also get the header. The context is passed as state instead of being captured.
		context.Response.OnStarting(state =>
		{
			var httpContext = (HttpContext)state;
			httpContext.Response.Headers["Strict-Transport-Security"] = _hstsHeaderContent;
			return Task.CompletedTask;
		}, context);

		await _next(context);
	}
}
