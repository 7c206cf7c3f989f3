/*
 * Holds the API route and header names and sorts request paths into groups: ingestion endpoints
 * (classic, CLEF, and OTLP over HTTP and gRPC), SCIM, paths exempt from request instrumentation,
 * and paths whose use extends a session's expiry. All checks use PathString.StartsWithSegments,
 * which matches whole segments ignoring case. So "/ingest/clef/x" matches "/ingest/clef", but
 * "/ingest/clefx" does not.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace Seq.Web
{
    static class ApiConstants
    {
        public const string XApplicationProtobufMediaType = "application/x-protobuf";
        public const string ApiKeyHeaderName = "X-Seq-ApiKey";
        public const string CsrfTokenHeaderName = "X-Seq-CsrfToken";

        /// <summary>
        /// The same routes without a leading slash. The path checks below compare against the
        /// slash-prefixed forms, not these.
        /// </summary>
        public const string RelativeClassicIngestionPath = "api/events/raw";
        public const string RelativeModernIngestionPathRoot = "ingest";
        public const string RelativeClefIngestionPath = "ingest/clef";
        public const string RelativeOtlpHttpLogsIngestionPath = "ingest/otlp/v1/logs";
        public const string RelativeOtlpHttpTracesIngestionPath = "ingest/otlp/v1/traces";
        public const string RelativeOtlpHttpMetricsIngestionPath = "ingest/otlp/v1/metrics";
        public const string RelativeEventsInSignalPath = "api/events/signal";
        public const string RelativeEventsScanPath = "api/events/scan";

        public const string ClassicIngestionPath = "/api/events/raw";
        public const string ModernIngestionPathRoot = "/ingest";
        /// <summary>
        /// OTLP over gRPC arrives at the protobuf service method path rather than under /ingest, so
        /// each signal has its own gRPC and HTTP entry.
        /// </summary>
        const string OtlpGrpcLogsIngestionPath  = "/opentelemetry.proto.collector.logs.v1.LogsService/Export";
        const string OtlpHttpLogsIngestionPath  = "/ingest/otlp/v1/logs";
        const string OtlpGrpcTracesIngestionPath  = "/opentelemetry.proto.collector.trace.v1.TraceService/Export";
        const string OtlpHttpTracesIngestionPath  = "/ingest/otlp/v1/traces";
        const string OtlpGrpcMetricsIngestionPath  = "/opentelemetry.proto.collector.metrics.v1.MetricsService/Export";
        const string OtlpHttpMetricsIngestionPath  = "/ingest/otlp/v1/metrics";
        const string ClefIngestionPath = "/ingest/clef";
        const string EventsInSignalPath = "/api/events/signal";
        const string EventsScanPath = "/api/events/scan";
        private const string DataQueryPath = "/api/data";
        static readonly PathString ApiPathSegment = new PathString("/api");
        static readonly PathString ThemePathSegment = new PathString("/theme");
        static readonly PathString AadPathSegment = new PathString("/aad");
        static readonly PathString OidcPathSegment = new PathString("/oidc");
        static readonly PathString IntegratedAuthPathSegment = new PathString("/integrated");
        static readonly PathString DataQueryPathSegment = new PathString(DataQueryPath);
        static readonly PathString ScimPathSegment = new PathString("/scim");
        
        /// <summary>
        /// The bare ModernIngestionPathRoot is not listed, so "/ingest" itself, or an unlisted path
        /// under it, is not treated as ingestion.
        /// </summary>
        static readonly string[] IngestionPaths =
        {
            ClassicIngestionPath,
            OtlpGrpcLogsIngestionPath,
            OtlpHttpLogsIngestionPath,
            OtlpGrpcTracesIngestionPath,
            OtlpHttpTracesIngestionPath,
            OtlpGrpcMetricsIngestionPath,
            OtlpHttpMetricsIngestionPath,
            ClefIngestionPath,
        };

        public static bool IsScimPath(PathString path)
            => path.StartsWithSegments(ScimPathSegment);
        
        /// <summary>
        /// Linear scan that returns at the first segment-prefix match. For example,
        /// "/ingest/otlp/v1/logs/extra" matches, while "/ingest/otlp/v1/logsx" matches nothing.
        /// </summary>
        public static bool IsIngestionPath(PathString path)
        {
            foreach (var ing in IngestionPaths)
            {
                if (path.StartsWithSegments(ing))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the request should not be instrumented. This covers GET or POST to
        /// signal or scan without trace=true, ingestion paths, AAD and OIDC paths, and any path
        /// outside /api, /theme and /integrated.
        /// </summary>
        public static bool IsInstrumentationSuppressedPath(HttpRequest request)
        {
            var path = request.Path;
            
            // Only applies on the new relative path paths
            if (path.StartsWithSegments(EventsInSignalPath) ||
                path.StartsWithSegments(EventsScanPath))
            {
                // GET and POST only
                if (request.Method == HttpMethods.Get ||
                    request.Method == HttpMethods.Post)
                {
                    // If no trace parameter is present, or if it is "false" (ignoring case), we will not log the HTTP request.
                    if (!request.Query.TryGetValue("trace", out var traceValue) ||
                        "false".Equals(traceValue, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // Other requests fall through to here. For example, "/api/events/signal?trace=true"
            // starts with /api and is not ingestion, so it is instrumented. "/ingest/clef" is
            // suppressed. "/" is suppressed because it lies outside all three kept prefixes.
            return IsIngestionPath(path) ||
                path.StartsWithSegments(AadPathSegment) ||
                path.StartsWithSegments(OidcPathSegment) ||
                !(path.StartsWithSegments(ApiPathSegment) ||
                  path.StartsWithSegments(ThemePathSegment) ||
                  path.StartsWithSegments(IntegratedAuthPathSegment));
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as (under /api/data and not ending in
        /// "/resources") or signal or scan. For example, "/api/data/x" extends the session, but
        /// "/api/data/resources" does not.
        /// </summary>
        public static bool PathExtendsSessionExpiry(PathString path) =>
            path.StartsWithSegments(DataQueryPathSegment) && path.Value?.EndsWith("/resources", StringComparison.Ordinal) == false ||
            path.StartsWithSegments(EventsInSignalPath) ||
            path.StartsWithSegments(EventsScanPath);
    }
}
