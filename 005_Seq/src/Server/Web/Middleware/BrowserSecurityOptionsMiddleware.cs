/*
 * Adds the content-type sniffing and XSS protection headers to every response passing through this
 * middleware, then continues the pipeline.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace Seq.Server.Web.Middleware
{
    class BrowserSecurityOptionsMiddleware
    {
        readonly RequestDelegate _next;

        public BrowserSecurityOptionsMiddleware(RequestDelegate next)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
        }

        public async Task Invoke(HttpContext context)
        {
            // The headers are added when the response starts, after later middleware has run, and
            // the context is passed as the callback state.
            context.Response.OnStarting(state =>
            {
                var ctx = (HttpContext)state;
                ctx.Response.Headers.Add("X-Content-Type-Options", "nosniff");
                ctx.Response.Headers.Add("X-XSS-Protection", "1; mode=block");
                return Task.CompletedTask;
            }, context);

            await _next(context);
        }
    }
}
