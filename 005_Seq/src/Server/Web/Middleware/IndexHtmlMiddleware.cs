using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Seq.Server.Web.Middleware;

class IndexHtmlMiddleware
{
    readonly RequestDelegate _next;

	public IndexHtmlMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context)
    {
        // Clients like hitting "https://localhost/seq/" with no page at the end. Redirect without the slash,
        // so that any relative links will work below it.
        if (context.Request.Path == "")
        {
            context.Response.StatusCode = 301;
            // Issues a permanent redirect to the base with a slash, keeping the query string.
            context.Response.Headers["Location"] = context.Request.PathBase + "/" + context.Request.QueryString;
            return;
        }

        if (context.Request.Path == "/")
        {
            // The root of the app serves index.html.
            context.Request.Path = new PathString(context.Request.Path.Value + "index.html");
        }

        await _next(context);
    }
}
