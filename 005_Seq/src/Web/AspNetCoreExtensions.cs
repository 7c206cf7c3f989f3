/*
 * Gives the port the client called: the explicit port from the Host header if present, otherwise
 * 443 when the scheme is https (in any case) and 80 for anything else.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Seq.Web;

static class AspNetCoreExtensions
{
    public static int GetEffectiveCallingPort(this HttpRequest request) => request.Host.Port ??
                                                                           (request.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
}
