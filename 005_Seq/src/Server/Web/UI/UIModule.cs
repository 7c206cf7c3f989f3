/*
 * Serves the single-page UI's index.html at the module root. It keeps browsers from caching it and
 * sets framing headers from the FrameAllowFrom setting.
 */
using System.Linq;
using Nancy;
using Seq.Server.Config;

namespace Seq.Server.Web.UI
{
    class UIModule : NancyModule
    {
        readonly SeqApiConfig _apiConfig;

        public UIModule(SeqApiConfig apiConfig)
        {
            _apiConfig = apiConfig;
            Get["/"] = _ => GetIndex();
        }

        Response GetIndex()
        {
            // The raw URL is read from Context.Items, where it is expected to be set earlier in
            // the pipeline. A path without a trailing slash is redirected so relative asset paths
            // in the page resolve under it.
            var rawUrl = (string) Context.Items["X-Seq-RawUrl"];
            if (!rawUrl.EndsWith("/"))
                return Response.AsRedirect(rawUrl + "/");

            var response = Response.AsFile("UI/index.html");
            response.ContentType = "text/html";
            // A past Expires date plus no-cache, with ETag and Last-Modified removed below, stops
            // browsers from caching or conditionally reusing the page.
            response.Headers["Expires"] = "Tue, 01 Jan 1980 1:00:00 GMT";
            response.Headers["Cache-Control"] = "no-cache";
            response.Headers["Pragma"] = "no-cache";

            if (_apiConfig.FrameAllowFrom?.Any() == true)
            {
                // ALLOW-FROM takes a single origin, so only the first entry is used; the
                // Content-Security-Policy frame-src lists all entries.
                response.Headers["X-Frame-Options"] = $"ALLOW-FROM {_apiConfig.FrameAllowFrom[0]}";
                response.Headers["Content-Security-Policy"] = $"default-src 'self'; frame-src 'self' {string.Join(" ", _apiConfig.FrameAllowFrom)}; connect-src 'self' ws:; img-src 'self' https://gravatar.com data:; style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-eval' 'unsafe-inline'";
            }
            else
            {
                // With no entries, framing is refused entirely.
                response.Headers["X-Frame-Options"] = "DENY";
            }

            response.Headers.Remove("ETag");
            response.Headers.Remove("Last-Modified");

            return response;
        }
    }
}
