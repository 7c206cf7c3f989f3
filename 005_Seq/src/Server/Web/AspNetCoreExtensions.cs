/*
 * Resolves the caller's port from Host, or else 443 for https and 80 otherwise.
 */
using Microsoft.AspNetCore.Http;

namespace Seq.Server.Web;

static class AspNetCoreExtensions
{
	public static int GetEffectiveCallingPort(this HttpRequest request)
	{
		return request.Host.Port ?? (request.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
	}
}
