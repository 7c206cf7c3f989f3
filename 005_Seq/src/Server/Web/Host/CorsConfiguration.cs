/*
 * Holds the CORS policy built from the listen URIs and the configured extra origins, all reduced
 * to one canonical form. IsDisallowed lets the host turn away requests whose Origin header is not
 * allowed. ApplyHeadersIfRequired adds the Access-Control headers to responses for allowed
 * origins. Both methods compare canonical origins, so spelling differences such as an omitted
 * default port don't matter.
 */
using System;
using System.Linq;
using Nancy;

// ReSharper disable ConvertNullableToShortForm

namespace Seq.Server.Web.Host
{
    class CorsConfiguration
    {
        public CorsConfiguration(string[] listenUris, string[] allowedCorsOrigins)
        {
            // With no extra origins, IsCorsEnabled stays false and AllowedOrigins stays null.
            // Otherwise the listen URIs are added too, so the server's own origins always count as
            // allowed.
            if (allowedCorsOrigins.Any())
            {
                IsCorsEnabled = true;
                AllowedOrigins = listenUris.Concat(allowedCorsOrigins).Select(CanonicalizeOrigin).Distinct().ToArray();
            }
        }

        static string CanonicalizeOrigin(string origin)
        {
            var uri = new Uri(origin);
            return $"{uri.Scheme}://{uri.Host}:{uri.Port}";
        }

        public bool IsCorsEnabled { get; }

        public string[] AllowedOrigins { get; }

        public bool IsDisallowed(Request request)
        {
            // Preflight requests are never refused here; ApplyHeadersIfRequired decides what
            // headers they get.
            if (request.Method == "OPTIONS")
                return false;

            // A missing Origin header, or more than one, is not treated as cross-origin, so the
            // request passes.
            if (!request.Headers.Keys.Contains("Origin") || request.Headers["Origin"].Count() != 1)
                return false;

            var origin = request.Headers["Origin"].Single();
            if (string.IsNullOrWhiteSpace(origin))
                return false;

            return !AllowedOrigins.Contains(CanonicalizeOrigin(origin));
        }

        public void ApplyHeadersIfRequired(Request request, Response response)
        {
            // We only need to act in CORS situations.
            if (!request.Headers.Keys.Contains("Origin") || request.Headers["Origin"].Count() != 1)
                return;

            // If this has already been set, bail out.
            if (response.Headers.ContainsKey("Access-Control-Allow-Origin") && !string.IsNullOrWhiteSpace(response.Headers["Access-Control-Allow-Origin"]))
                return;

            // Only set this header if the origin of this request is in the list we check against.
            var origin = request.Headers["Origin"].Single();
            if (string.IsNullOrWhiteSpace(origin))
                return;

            if (!AllowedOrigins.Contains(CanonicalizeOrigin(origin)))
                return;

            // Set the CORS headers.
            response.Headers["Access-Control-Allow-Origin"] = origin;
            response.Headers["Access-Control-Allow-Credentials"] = "true";

            // Only preflight (OPTIONS) responses get the method and header lists below.
            if (request.Method != "OPTIONS")
                return;

            response.Headers["Access-Control-Allow-Methods"] = "HEAD,GET,PUT,POST,DELETE,OPTIONS";
            
            if (request.Headers.Keys.Contains("Access-Control-Request-Headers"))
            {
                // Whatever headers the client asks for are allowed, joined with ", ".
                var headers = string.Join(", ", request.Headers["Access-Control-Request-Headers"]);
                response.Headers["Access-Control-Allow-Headers"] = headers;
            }
        }
    }
}
