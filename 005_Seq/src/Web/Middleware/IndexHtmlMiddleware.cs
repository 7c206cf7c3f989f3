/*
 * Normalises requests for the application root. An empty path is redirected to its trailing-slash
 * form, and the root path is rewritten to index.html before the rest of the pipeline runs.
 */
using Microsoft.AspNetCore.Http;

namespace Seq.Web.Middleware;

class IndexHtmlMiddleware
{
    readonly RequestDelegate _next;

    public IndexHtmlMiddleware(RequestDelegate next)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
    }

    public async Task Invoke(HttpContext context)
    {
        // A 301 keeps the path base and query, so a request for /seq?x=1 with path base /seq is
        // sent to /seq/?x=1.
        if (context.Request.Path == "")
        {
            context.Response.StatusCode = 301;
            context.Response.Headers["Location"] = context.Request.PathBase + "/" + context.Request.QueryString;
            return;
        }
        if (context.Request.Path == "/")
        {
            // Only the request path is rewritten; the client is not redirected and its URL stays
            // at the root.
            context.Request.Path = new PathString(context.Request.Path.Value + "index.html");
        }
        await _next(context);
    }
}
