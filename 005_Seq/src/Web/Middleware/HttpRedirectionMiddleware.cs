/*
 * Redirects plain-HTTP requests to HTTPS, except requests for the raw-event path. The redirect
 * target is built from the configured redirect base URI plus the request's path and query. HTTPS
 * requests and the exempt path go on to the next middleware.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Seq.Config;

namespace Seq.Web.Middleware
{
    class HttpRedirectionMiddleware
    {
        readonly RequestDelegate _next;
        readonly SeqApiConfig _apiConfig;

        public HttpRedirectionMiddleware(RequestDelegate next, SeqApiConfig apiConfig)
        {
            _next = next ?? throw new ArgumentNullException(nameof(next));
            _apiConfig = apiConfig ?? throw new ArgumentNullException(nameof(apiConfig));

            // Construction fails unless RedirectHttpToHttps is set, so registration must be
            // conditional on that setting.
            if (!_apiConfig.RedirectHttpToHttps)
                throw new ArgumentException("HTTP redirection should only be enabled with `RedirectHttpToHttps`.");
        }

        public async Task Invoke(HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            // A redirected request is answered here, and the rest of the pipeline is skipped.
            if (IsRedirectedHttpRequest(context.Request, out var redirectResponse))
                await redirectResponse.ExecuteNoActionAsync(context);
            else
                await _next(context);
        }

        bool IsRedirectedHttpRequest(HttpRequest request, out Response redirectResponse)
        {
            // Only the exact /api/events/raw path is exempt; PathString comparison ignores case.
            if (!request.IsHttps && request.Path != "/api/events/raw")
            {
                var baseUri = new Uri(_apiConfig.GetHttpToHttpsRedirectBaseUri());
                // The base URI's path is kept as a prefix: a base path of /seq with a request path
                // of /api/x and query ?q=1 targets /seq/api/x?q=1 under the https scheme.
                var targetPath = new PathString(baseUri.AbsolutePath).Add(request.Path);
                var targetLocation = new UriBuilder(baseUri)
                {
                    Scheme = Uri.UriSchemeHttps,
                    Path = targetPath,
                    Query = request.QueryString.ToUriComponent()
                };

                redirectResponse = new RedirectResponse(targetLocation.Uri.ToString(), true);
                return true;
            }

            redirectResponse = null;
            return false;
        }
    }
}
