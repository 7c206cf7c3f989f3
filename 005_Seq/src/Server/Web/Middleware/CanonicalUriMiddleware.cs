/*
 * Rewrites each request's path base, host and scheme to those of a configured canonical URI before
 * passing it on, so anything built from the request reflects that URI and not the address the
 * client used.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Seq.Config;

namespace Seq.Server.Web.Middleware;

class CanonicalUriMiddleware
{
	readonly RequestDelegate _next;
	readonly Uri _canonicalUri;

	public CanonicalUriMiddleware(RequestDelegate next, SeqApiConfig? apiConfig)
	{
		_next = next ?? throw new ArgumentNullException(nameof(next));
		var canonicalFromEnvironment = apiConfig?.CanonicalUri ?? throw new ArgumentException($"`{nameof(CanonicalUriMiddleware)}` requires a canonical URI.");
		_canonicalUri = new Uri(canonicalFromEnvironment);
	}

	public async Task Invoke(HttpContext context)
	{
		// Trimming makes a root path of "/" an empty path base, and a canonical path of /logs/
		// becomes /logs.
		context.Request.PathBase = _canonicalUri.AbsolutePath.TrimEnd('/');
		context.Request.Host = new HostString(_canonicalUri.Host, _canonicalUri.Port);
		context.Request.Scheme = _canonicalUri.Scheme;
		await _next(context);
	}
}
