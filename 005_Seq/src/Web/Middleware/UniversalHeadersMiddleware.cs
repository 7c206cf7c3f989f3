/*
 * Sets X-Content-Type-Options to nosniff and X-Robots-Tag to noindex,nofollow on each response
 * passing through it.
 */
using Microsoft.AspNetCore.Http;

namespace Seq.Web.Middleware;

class UniversalHeadersMiddleware
{
    readonly RequestDelegate _next;

    public UniversalHeadersMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context)
    {
        // The headers are added in an OnStarting callback just before the response starts,
        // whichever later middleware writes it.
        context.Response.OnStarting(AddHeaders, context);
        await _next(context);
    }

    Task AddHeaders(object state)
    {
        var httpContext = (HttpContext) state;
        httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
        httpContext.Response.Headers["X-Robots-Tag"] = "noindex,nofollow";
        return Task.CompletedTask;
    }
}
