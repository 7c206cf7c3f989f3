/*
 * Holds the API section of the server configuration: listen and canonical addresses, ingestion
 * ports, CORS, HSTS, session expiry, request-rate and queue limits, and the web server choice. The
 * helper methods work out effective behaviour from these settings. They decide whether HSTS or
 * CORS is turned on, which base URI to use for links and redirects, and the merged list of
 * ingestion ports. Validate rejects a redirect to HTTPS with no HTTPS target, and
 * GetHttpToHttpsRedirectBaseUri can only find a target when that combination has passed. Every URI
 * check parses the string with System.Uri, so malformed entries throw.
 */
using System.ComponentModel;
using System.Net;
using Newtonsoft.Json;

namespace Seq.Config
{
    /// <summary>
    /// Checked through IValidateConfig; each Description attribute carries the user-facing text for
    /// its setting.
    /// </summary>
    class SeqApiConfig : IValidateConfig
    {
        [Obsolete("Moved.")]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public SeqApiAadConfig? Aad { get; set; }

        /// <summary>
        /// Serialized under the key ingestionPorts and left out of written JSON while null;
        /// GetIngestionPorts merges it with SingularIngestionPort.
        /// </summary>
        [JsonProperty("ingestionPorts", DefaultValueHandling = DefaultValueHandling.Ignore)]
        [Description(
            "The ports that the server will limit to event ingestion." +
            "Note that corresponding entries (with the same ports) must also exist in `api.listenUris`."
        )]
        public int[]? PluralIngestionPorts { get; set; }

        [Description("The addresses that the server will listen on. The first entry listed will be used as the default when generating URIs for apps and notifications unless overriden by `api.canonicalUri`.")]
        public string[] ListenUris { get; set; } = Array.Empty<string>();

        [Description("Origins from which the full API will be accessible using CORS. Note that this is not necessary for ingestion - events can always be sent to the ingestion endpoint using CORS.")]
        public string[] CorsAllowedOrigins { get; set; } = Array.Empty<string>();
        [Description("The address that the server can be accessed on externally. If specified, Seq will assume that all requests are served under this URL, all inbound links and redirects Seq generates will be based on this URL.")]
        public string? CanonicalUri { get; set; }

        [Description("If non-null, this will override the various session expiry timeouts used by the different authentication providers. The initial value is null (no additional hard session expiry override).")]
        public long? HardSessionExpirySeconds { get; set; }

        [Description("If non-null, this will set an expiry timeout that will revoke user sessions after a period of inactivity. The initial value is 172800 (48 hours).")]
        public long? IdleSessionExpirySeconds { get; set; } = 172800;

        [Description("Value of the content security policy frame-ancestors directive. Comma-delimited list of hosts that are allowed to embed the Seq UI within an `iframe`.")]
        public string[] FrameAncestors { get; set; } = Array.Empty<string>();
        [Description("The `includeSubdomains` field set in the HSTS header, if enabled.")]
        public bool HstsIncludeSubDomains { get; set; } = false;

        [Description("The `max-age` specified in the HSTS header in seconds, if enabled. The initial value is 31536000 (365 days).")]
        public long HstsMaxAge { get; set; } = 31536000;

        /// <summary>
        /// Legacy single-port key ingestionPort; when set, GetIngestionPorts puts it ahead of the
        /// plural list unless it is already listed there.
        /// </summary>
        [JsonProperty("ingestionPort")]
        [Description("Maintained for compatibility reasons. New configurations should use `api.ingestionPorts`.")]
        public int? SingularIngestionPort { get; set; }

        [Description(
            "**Windows:** The authentication scheme used for Windows authentication. " +
            "`IntegratedWindowsAuthentication` (the default) and `Negotiate` are supported."
        )]
        public AuthenticationSchemes? IntegratedAuthenticationScheme { get; set; }

        [Description(
            "Whether to redirect HTTP requests to the first HTTPS endpoint listed in `api.listenUris`. " +
            "If set to `True`, the HSTS header will also be set."
        )]
        public bool RedirectHttpToHttps { get; set; } = false;

        [Description("Force setting the `Strict-Transport-Security` (HSTS) header.")]
        public bool EnableHsts { get; set; } = false;

        [Description("The minimum request body data rate in bytes/second. The default is 240 bytes/second. Clear this setting todisable the limit entirely. Not supported when using HTTP.sys on Windows.")]
        public double? MinRequestBodyDataRateBytesPerSecond { get; set; } = 240.0;

        [Description("The time limit within which the client must increase its request body data rate up to the minimum. The default is 5000 (5 seconds). Not supported when using HTTP.sys on Windows.")]
        public int MinRequestBodyDataRateGracePeriodMilliseconds { get; set; } = 5000;

        [Description(
            "**Windows:** The web server that will host the API. " +
            "Allowed values are `HttpSys` (HTTP.sys, the default) and `Kestrel`. " +
            "OpenTelemetry ingestion requires `Kestrel` for gRPC support. " +
            "Integrated Windows Authentication requires `HttpSys`."
        )]
        public WebServerName? WebServer { get; set; }

        [Description("The maximum number of concurrent API requests to allow")]
        public int? GlobalRateLimit { get; set; }

        [Description("The maximum number of waiting API requests to queue. This setting has no effect unless `GlobalRateLimit` is also set.")]
        public int? GlobalQueueLimit { get; set; }

        [Description("The maximum number of concurrent ingestion requests to allow")]
        public int? IngestRateLimit { get; set; }

        [Description("The maximum number of waiting ingestion requests to queue. This setting has no effect unless `IngestRateLimit` is also set.")]
        public int? IngestQueueLimit { get; set; }

        [Description("The maximum number of concurrent query requests to allow")]
        public int? QueryRateLimit { get; set; }

        [Description("The maximum number of waiting query requests to queue. This setting has no effect unless `QueryRateLimit` is also set.")]
        public int? QueryQueueLimit { get; set; }

        /// <summary>
        /// HSTS is on when forced, when redirecting HTTP to HTTPS, or when every address is HTTPS.
        /// Example: with EnableHsts and RedirectHttpToHttps false, CanonicalUri null, and
        /// ListenUris holding one https and one http entry, the result is false. Dropping the http
        /// entry makes it true.
        /// </summary>
        public bool WillEnableHsts()
        {
            // A null CanonicalUri does not block HSTS; a non-null one must itself use https.
            var canonicalUriMustBeHttps = CanonicalUri == null || IsHttps(CanonicalUri);
            // All returns true for an empty sequence, so with no listen URIs and a null or https
            // CanonicalUri this yields true.
            return EnableHsts || (RedirectHttpToHttps || (canonicalUriMustBeHttps && ListenUris.All(IsHttps)));
        }

        public bool WillEnableCors()
        {
            // CORS is on as soon as at least one allowed origin is listed.
            return CorsAllowedOrigins.Any();
        }

        public string? GetBaseUri()
        {
            // Returns null only when CanonicalUri is null and ListenUris is empty.
            return CanonicalUri ?? ListenUris.FirstOrDefault();
        }


        public string GetHttpToHttpsRedirectBaseUri()
        {
            // First throws if CanonicalUri is null and no listen URI is https; Validate rejects
            // exactly that case when RedirectHttpToHttps is set.
            return CanonicalUri ?? ListenUris.First(IsHttps);
        }

       static bool IsHttps(string uri)
        {
            // The Uri constructor throws on a relative or malformed string, so each URI passed
            // here must be absolute.
            return string.Equals(new Uri(uri).Scheme, "https", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges the legacy singular port into the plural list without adding a duplicate.
        /// Example: SingularIngestionPort 5341 with PluralIngestionPorts [45341] yields [5341,
        /// 45341]. With [5341, 45341], the plural array is returned as it stands.
        /// </summary>
        public int[] GetIngestionPorts()
        {
            // This is making the assumption that user wont specify a random port as the ingestion port
            // AND not in some of the listenURIs
            if (SingularIngestionPort == null)
            {
                // A null or an empty plural list both give an empty array; otherwise the
                // configured array instance itself is returned.
                return PluralIngestionPorts?.Length is null or 0 ? Array.Empty<int>() : PluralIngestionPorts;
            }

            // Only the singular port is set, so it becomes a one-element array.
            if (PluralIngestionPorts?.Length is null or 0)
            {
                return new[] { SingularIngestionPort.Value };
            }

            // recreation of array is unlikely as user would have specified the
            // singular ingestion port within the collection of listenURIs
            if (PluralIngestionPorts.Contains(SingularIngestionPort.GetValueOrDefault()))
            {
                // The singular port is already present, so the plural array is returned unchanged.
                return PluralIngestionPorts;
            }

            // The singular port goes at index 0, followed by the plural ports in their configured
            // order.
            var ports = new int[PluralIngestionPorts.Length + 1];
            ports[0] = SingularIngestionPort.GetValueOrDefault();
            PluralIngestionPorts.CopyTo(ports, 1);
            return ports;
        }

        /// <summary>
        /// Throws a plain Exception with a readable message for the first rule broken; no setting
        /// is changed.
        /// </summary>
        public void Validate()
        {
            if (RedirectHttpToHttps)
            {
                // Either a CanonicalUri or at least one https listen URI must exist as the
                // redirect target, which is what GetHttpToHttpsRedirectBaseUri looks up.
                if (CanonicalUri == null && !ListenUris.Any(IsHttps))
                    throw new Exception("If RedirectHttpToHttps is true then there must be a https entry in ListenUris or a CanonicalUri.");
                if (CanonicalUri != null && !IsHttps(CanonicalUri))
                    throw new Exception("The CanonicalUri must use the https scheme if RedirectHttpToHttps is true.");
            }

            // Only exactly 0 is rejected here; null means no idle expiry.
            if (IdleSessionExpirySeconds == 0)
                throw new Exception("The IdleSessionExpirySeconds must be null or greater than 0.");
        }

        /// <summary>
        /// Defaults to HTTP.sys on Windows when no web server is configured; HTTP.sys is Windows-only,
        /// so elsewhere the default is Kestrel.
        /// </summary>
        public WebServerName GetWebServer()
        {
            return WebServer ?? (OperatingSystem.IsWindows() ? WebServerName.HttpSys : WebServerName.Kestrel);
        }
    }
}
