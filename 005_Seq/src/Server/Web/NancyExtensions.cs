using System;
using Nancy;
using Nancy.Cookies;

namespace Seq.Server.Web
{
    static class NancyExtensions
    {
        /// <summary>
        /// The fourth NancyCookie argument is always false here, so only expiry and httpOnly vary.
        /// </summary>
        public static Response WithCookie(this Response response, string name, string value, DateTime? expires, bool httpOnly)
        {
            var cookie = new NancyCookie(name, value, httpOnly, false, expires);
            return response.WithCookie(cookie);
        }

        /// <summary>
        /// Get the effective port number for a URL.
        /// </summary>
        /// <param name="url">The URL to interrogate for the port.</param>
        /// <returns>The port number explicitly specified in the URL, or the scheme's default port.</returns>
        public static int GetEffectivePort(this Url url)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));

            // An explicit port wins; otherwise "https" in any case gives 443 and every other
            // scheme gives 80.
            return url.Port ?? (url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? 443 : 80);
        }
    }
}
