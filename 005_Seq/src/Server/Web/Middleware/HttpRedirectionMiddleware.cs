/*
 * Redirects plain HTTP requests to HTTPS by rebuilding the URL on a configured base URI. HTTPS
 * requests and the raw ingestion endpoint pass through unchanged, and construction throws unless
 * RedirectHttpToHttps is set.
 */
using System;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using Seq.Config;

namespace Seq.Server.Web.Middleware;

class HttpRedirectionMiddleware
{
    readonly RequestDelegate _next;
    readonly SeqApiConfig _apiConfig;

    public HttpRedirectionMiddleware(RequestDelegate next, SeqApiConfig apiConfig)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        _apiConfig = apiConfig ?? throw new ArgumentNullException(nameof(apiConfig));

        if (!_apiConfig.RedirectHttpToHttps)
        {
            throw new ArgumentException("HTTP redirection should only be enabled with `RedirectHttpToHttps`.");
        }
    }

    public async Task Invoke(HttpContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // On a redirect the pipeline stops here and the rest of the middleware never sees the
        // request.
        if (IsRedirectedHttpRequest(context.Request, out var redirectResponse))
        {
            await redirectResponse!.ExecuteNoActionAsync(context);
        }
        else
        {
            await _next(context);
        }
    }

    bool IsRedirectedHttpRequest(HttpRequest request, out Response? redirectResponse)
    {
        // The raw ingestion endpoint is never redirected.
        if (request.IsHttps || request.Path == "/api/events/raw")
        {
            redirectResponse = null;
            return false;
        }

        // The request path is appended to the base URI's own path and the query is kept. With a
        // base path of /logs, a request for /api/events?x=1 goes to https on the base host at
        // /logs/api/events?x=1.
        var upstreamParsed = new Uri(_apiConfig.GetHttpToHttpsRedirectBaseUri());
        var builder = new UriBuilder(upstreamParsed)
        {
            Scheme = "https",
            Path = new PathString(upstreamParsed.AbsolutePath).Add(request.Path),
            Query = request.QueryString.ToUriComponent()
        };

        var uri = builder.Uri.ToString();

        redirectResponse = new RedirectResponse(uri, true);
        return true;
    }
}
