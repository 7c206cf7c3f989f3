/*
 * Holds the settings for the server's own diagnostics: where its internal logs go and how verbose
 * they are, how often metrics are sampled, and where internal logs and error telemetry may be
 * forwarded. The two getters turn unset values into defaults, so callers should read paths and
 * URLs through them rather than through the raw properties.
 */
using System.ComponentModel;
using Serilog.Events;

namespace Seq.Config
{
    class SeqDiagnosticsConfig
    {
        [Description("The location for Seq's own internal log files.")]
        public string? InternalLogPath { get; set; }

        [Description("Seq's own internal logging level. Modifying this value may cause significantly higher I/O load and is not recommended. The default is `Information`.")]
        public LogEventLevel InternalLoggingLevel { get; set; } = LogEventLevel.Information;

        [Description("Interval (seconds) at which Seq will write metrics information to its internal log file.")]
        public int MetricsSamplingIntervalSeconds { get; set; } = 300;

        [Description("Interval (minutes) at which Seq will write native storage metrics to its internal log file.")]
        public int NativeStorageMetricsSamplingIntervalMinutes { get; set; } = 60;

        [Description("Send Seq's internal logs to another Seq server.")]
        public string? InternalLogServerUrl { get; set; }

        [Description("Send Seq's error telemetry (if enabled) to another Seq server.")]
        public string? TelemetryServerUrl { get; set; }

        /// <summary>
        /// OTLP settings start as a new instance, so the property is not null unless it is set to
        /// null.
        /// </summary>
        public SeqDiagnosticsOtlpConfig Otlp { get; set; } = new();

        /// <summary>
        /// Without a configured path, logs are written to the default internal log folder.
        /// </summary>
        public string GetEffectiveInternalLogPath()
        {
            // Only null falls back to the default path; an empty string is returned as it is,
            // unlike the blank check in GetTelemetryServerUrl.
            return InternalLogPath ?? Cli.Diagnostics.DefaultLoggerConfiguration.DefaultInternalLogPath;
        }

        public static string DefaultTelemetryServerUrl = "https://telemetry.galvavo.co";

        public string GetTelemetryServerUrl()
        {
            // A null, empty or whitespace-only value all fall back to DefaultTelemetryServerUrl.
            if (!string.IsNullOrWhiteSpace(TelemetryServerUrl))
                return TelemetryServerUrl;

            return DefaultTelemetryServerUrl;
        }
    }
}
