/*
 * Decides whether a request may skip authentication, from its HTTP method and a path already
 * stripped of any trailing slash. POST, GET and OPTIONS each have their own set of exact paths,
 * matched case-insensitively. GET also accepts any path starting with one of the content prefixes.
 * Every other method is never public.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seq.Server.Web.Public
{
    static class ApiEndpoints
    {
        public const string IngestionPath = "/api/events/raw";

        /// <summary>
        /// Login, logout and raw ingestion are the only POST endpoints reachable without
        /// credentials.
        /// </summary>
        static readonly HashSet<string> PublicPostPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/api/users/login",
            "/api/users/logout",
            "/api/events/raw"
        };

        /// <summary>
        /// The ingestion path is the only one that answers OPTIONS without credentials.
        /// </summary>
        static readonly HashSet<string> PublicOptionsPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/api/events/raw"
        };

        /// <summary>
        /// The empty entry is the root: because trimmed paths can't end in "/", a request for "/"
        /// arrives here as "".
        /// </summary>
        static readonly HashSet<string> PublicGetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "/aad",
            "/integrated",
            "/api/users/current",
            "/api/users/providers",
            "/api/settings/setting-isauthenticationenabled",
            "/api/settings/setting-activedirectoryauthenticationdomain",
            "/api/settings/setting-isactivedirectoryauthentication",
            "/api/settings/setting-instancetitle",

            // Bootstrap the root endpoints
            "/api",

            // Bootstrap other resources
            "/api/apikeys/resources",
            "/api/appinstances/resources",
            "/api/apps/resources",
            "/api/backups/resources",
            "/api/dashboards/resources",
            "/api/data/resources",
            "/api/diagnostics/resources",
            "/api/events/resources",
            "/api/expressions/resources",
            "/api/feeds/resources",
            "/api/licenses/resources",
            "/api/permalinks/resources",
            "/api/retentionpolicies/resources",
            "/api/settings/resources",
            "/api/signals/resources",
            "/api/sqlqueries/resources",
            "/api/updates/resources",
            "/api/users/resources",
            "",

            // Content
            "/favicon.ico",
            "/theme/styles.css"
        };

        /// <summary>
        /// Unlike the sets, these prefix matches are case-sensitive. On GET, "/img/logo.png" is
        /// public, but "/IMG/logo.png" is not.
        /// </summary>
        static readonly string[] PublicGetContentPathPrefixes = {
            "/seq-ui2-",
            "/vendor-",
            "/img/",
            "/font/",
            "/doc/",
            "/maps/"
        };

        public static bool IsPublicPath(string trimmedPath, string method)
        {
            if (trimmedPath == null) throw new ArgumentNullException(nameof(trimmedPath));
            if (method == null) throw new ArgumentNullException(nameof(method));

            // Each path must come in one form, so "/api/" has to be passed as "/api" to match the
            // sets.
            if (trimmedPath.EndsWith("/"))
                throw new ArgumentException("Trimmed path not in expected format.");

            if ("POST".Equals(method, StringComparison.OrdinalIgnoreCase))
                return PublicPostPaths.Contains(trimmedPath);

            if ("GET".Equals(method, StringComparison.OrdinalIgnoreCase))
                return PublicGetPaths.Contains(trimmedPath) ||
                    PublicGetContentPathPrefixes.Any(trimmedPath.StartsWith);

            // Any other method, such as PUT or DELETE, returns false.
            return "OPTIONS".Equals(method, StringComparison.OrdinalIgnoreCase) &&
                PublicOptionsPaths.Contains(trimmedPath);
        }
    }
}
