/*
 * Rewrites each request's path base, host and scheme to those of the configured canonical URI
 * before passing it on, so later components see the public address.
 */
using Microsoft.AspNetCore.Http;
using Seq.Config;

namespace Seq.Web.Middleware;

class CanonicalUriMiddleware
{
    readonly RequestDelegate _next;
    readonly Uri _canonicalUri;

    public CanonicalUriMiddleware(RequestDelegate next, SeqApiConfig apiConfig)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        var uri = apiConfig?.CanonicalUri ?? throw new ArgumentException(
            $"`{nameof(CanonicalUriMiddleware)}` requires a canonical URI.");
        _canonicalUri = new Uri(uri);
    }

    public async Task Invoke(HttpContext context)
    {
        // An absolute path of `/seq/` becomes `/seq`, and a root path `/` becomes an empty path
        // base.
        context.Request.PathBase = _canonicalUri.AbsolutePath.TrimEnd('/');
        // `Uri.Port` yields the scheme's default when the URI has none, so the host always carries
        // a port.
        context.Request.Host = new HostString(_canonicalUri.Host, _canonicalUri.Port);
        context.Request.Scheme = _canonicalUri.Scheme;
        await _next(context);
    }
}
