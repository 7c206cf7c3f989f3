/*
 * Defines the API's header names, media type and request paths, and sorts incoming paths into
 * ingestion endpoints, requests that skip instrumentation, and requests that extend a session's
 * expiry. Paths are matched by whole segments with PathString.StartsWithSegments, so
 * "/api/events/raw" matches "/api/events/raw/x" but not "/api/events/rawx". Each relative constant
 * gets a leading "/" to build the absolute form used for matching.
 */
using Microsoft.AspNetCore.Http;

namespace Seq.Server.Web;

static class ApiConstants
{
	public const string XApplicationProtobufMediaType = "application/x-protobuf";

	public const string ApiKeyHeaderName = "X-Seq-ApiKey";

	public const string CsrfTokenHeaderName = "X-Seq-CsrfToken";

	public const string RelativeDefaultIngestionPath = "api/events/raw";
	public const string RelativeClefIngestionPath = "ingest/clef";
	public const string RelativeOtlpHttpLogsIngestionPath = "ingest/otlp/v1/logs";
	public const string RelativeOtlpHttpTracesIngestionPath = "ingest/otlp/v1/traces";
	public const string RelativeOtlpHttpMetricsIngestionPath = "ingest/otlp/v1/metrics";

	public const string RelativeEventsInSignalPath = "api/events/signal";
	public const string RelativeEventsScanPath = "api/events/scan";

	public const string DefaultIngestionPath = "/" + RelativeDefaultIngestionPath;

	const string OtlpGrpcLogsIngestionPath = "/opentelemetry.proto.collector.logs.v1.LogsService/Export";
	const string OtlpHttpLogsIngestionPath = "/" + RelativeOtlpHttpLogsIngestionPath;
	const string OtlpGrpcTracesIngestionPath = "/opentelemetry.proto.collector.traces.v1.TraceService/Export";
	const string OtlpHttpTracesIngestionPath = "/" + RelativeOtlpHttpTracesIngestionPath;
	const string OtlpGrpcMetricsIngestionPath = "/opentelemetry.proto.collector.traces.v1.MetricsService/Export";
	const string OtlpHttpMetricsIngestionPath = "/" + RelativeOtlpHttpMetricsIngestionPath;
	const string ClefIngestionPath = "/" + RelativeClefIngestionPath;

	const string EventsInSignalPath = "/" + RelativeEventsInSignalPath;
	const string EventsScanPath = "/" + RelativeEventsScanPath;

	const string DataQueryPath = "/api/data";

	static readonly PathString ApiPathSegment = new("/api");
	static readonly PathString ThemePathSegment = new("/theme");

	static readonly PathString AadPathSegment = new("/aad");
	static readonly PathString OidcPathSegment = new("/oidc");
	static readonly PathString IntegratedAuthPathSegment = new("/integrated");

	static readonly PathString DataQueryPathSegment = new(DataQueryPath);

	/// <summary>
	/// Eight entries: the default raw path, CLEF, and OTLP logs, traces and metrics over both gRPC
	/// and HTTP.
	/// </summary>
	static readonly string[] IngestionPaths =
		new[]
		{
			DefaultIngestionPath,
			OtlpGrpcLogsIngestionPath,
			OtlpHttpLogsIngestionPath,
			OtlpGrpcTracesIngestionPath,
			OtlpHttpTracesIngestionPath,
			OtlpGrpcMetricsIngestionPath,
			OtlpHttpMetricsIngestionPath,
			ClefIngestionPath
		};

	/// <summary>
	/// A linear scan that returns true on the first prefix match.
	/// </summary>
	public static bool IsIngestionPath(PathString path)
	{
		foreach (var ingestionPath in IngestionPaths)
			if (path.StartsWithSegments(ingestionPath))
				return true;

		return false;
	}

	public static bool IsInstrumentationSuppressedPath(HttpRequest request)
	{
		var path = request.Path;

		// Signal and scan requests made with GET or POST are suppressed unless a "trace" query
		// value other than "false" is given. For example, "?trace=true" is instrumented, while
		// "?trace=FALSE" or no parameter is suppressed. Other methods fall through to the checks
		// below.
		if (path.StartsWithSegments(EventsInSignalPath) ||
		    path.StartsWithSegments(EventsScanPath))
			// Don't instrument requests that are known not to be conducted by a user, unless otherwise requested
			if (request.Method == HttpMethods.Get || request.Method == HttpMethods.Post)
				if (!request.Query.TryGetValue("trace", out var traceRequested) || "false".Equals(traceRequested, StringComparison.OrdinalIgnoreCase))
					return true;

		// Otherwise suppresses ingestion, /aad and /oidc, plus anything outside /api, /theme and
		// /integrated. For example, "/api/users" is instrumented, but "/api/events/raw" and
		// "/index.html" are not.
		return IsIngestionPath(path) ||
		       path.StartsWithSegments(AadPathSegment) ||
		       path.StartsWithSegments(OidcPathSegment) ||
		       (!path.StartsWithSegments(ApiPathSegment) &&
		        !path.StartsWithSegments(ThemePathSegment) &&
		        !path.StartsWithSegments(IntegratedAuthPathSegment));
	}

	/// <summary>
	/// Data queries extend expiry except their "/resources" description, so "/api/data/resources"
	/// does not. Signal and scan requests always extend it. The null-forgiving Value is reached
	/// only after a segment match on a non-empty path.
	/// </summary>
	public static bool PathExtendsSessionExpiry(PathString path)
	{
		return (path.StartsWithSegments(DataQueryPathSegment) && !path.Value!.EndsWith("/resources", StringComparison.Ordinal)) ||
		       path.StartsWithSegments(EventsInSignalPath) ||
		       path.StartsWithSegments(EventsScanPath);
	}
}
