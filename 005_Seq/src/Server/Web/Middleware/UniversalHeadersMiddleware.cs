/*
 * Adds nosniff and noindex,nofollow headers to every response that passes through.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Seq.Server.Web.Middleware;

class UniversalHeadersMiddleware
{
    readonly RequestDelegate _next;

    public UniversalHeadersMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context)
    {
        // Registered before calling next so the headers are set just as the response starts,
        // whichever later component writes it; the context goes in as state so the lambda can be
        // static.
        context.Response.OnStarting(static state =>
        {
            var httpContext = (HttpContext)state;
            httpContext.Response.Headers["X-Content-Type-Options"] = "nosniff";
            httpContext.Response.Headers["X-Robots-Tag"] = "noindex,nofollow";
            return Task.CompletedTask;
        }, context);
        await _next(context);
    }
}
