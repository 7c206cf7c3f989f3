/*
 * Adds a Strict-Transport-Security header to each response passing through it, using a header
 * value built once from the API configuration.
 */
using Microsoft.AspNetCore.Http;
using Seq.Config;

namespace Seq.Web.Middleware;

class HstsMiddleware
{
    readonly RequestDelegate _next;
    readonly string _hstsHeaderContent;

    public HstsMiddleware(RequestDelegate next, SeqConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));

        _next = next ?? throw new ArgumentNullException(nameof(next));
        // Constructing this middleware while HSTS is off is treated as a setup error, so it must
        // only be registered when HSTS is enabled.
        if (!config.Api.WillEnableHsts())
            throw new InvalidOperationException($"The HSTS middleware should only be added when HSTS is enabled.");

        // A max age of 31536000 with subdomains included gives "max-age=31536000;
        // includeSubDomains".
        _hstsHeaderContent = $"max-age={config.Api.HstsMaxAge}";
        if (config.Api.HstsIncludeSubDomains)
            _hstsHeaderContent += "; includeSubDomains";
    }

    public async Task Invoke(HttpContext context)
    {
        // The header is set in an OnStarting callback so it applies whichever later middleware
        // writes the response; the context is passed as state.
        context.Response.OnStarting(AddHeaders, context);
        await _next(context);
    }

    Task AddHeaders(object state)
    {
        var httpContext = (HttpContext) state;
        httpContext.Response.Headers["Strict-Transport-Security"] = _hstsHeaderContent;
        return Task.CompletedTask;
    }
}
