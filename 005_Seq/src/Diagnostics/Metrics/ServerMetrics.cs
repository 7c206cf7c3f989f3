/*
 * Declares the server's metric instruments as static properties created from one scope meter, each
 * tagged with an instrument name, unit and description. Aggregating counters track ingestion
 * volumes. Two computed gauges derive per-minute averages from those counters' rates, one of them
 * together with engine write time. Plain counters track export failures, dropped internal events
 * and WebSocket activity, and two histograms record durations keyed by attribute structs. Those
 * structs emit `error.type` only when it is set, and list every possible key in `Keys`.
 */
using Seq.Engine.Diagnostics.Metrics.Internal;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Diagnostics.Metrics;
using System.ComponentModel;
using Seq.Engine.Queries;

namespace Seq.Diagnostics.Metrics;

[MetricsScope("Seq.Server", "Metrics produced by Seq's .NET application server.")]
public static class ServerMetrics
{
    /// <summary>
    /// Static initializers run in textual order, so this field must stay above the properties that
    /// use it; moving it lower would leave `_meter` null when they are created.
    /// </summary>
    static readonly ScopeMeter _meter = new(typeof(ServerMetrics));

    [MetricInstrument("seq.ingestion.arrived_events", Unit = "{event}")]
    [Description("The number of events arrived at an ingestion endpoint. " +
                 "These include only valid/authorized payloads, prior to any ingestion rules/filters being applied.")]
    public static Int64AggregatingCounter ArrivedEvents { get; } = _meter.CreateInt64AggregatingCounter(nameof(ArrivedEvents));

    [MetricInstrument("seq.ingestion.ingested_events", Unit = "{event}")]
    [Description("The number of events actually ingested.")]
    public static Int64AggregatingCounter IngestedEvents { get; } = _meter.CreateInt64AggregatingCounter(nameof(IngestedEvents));

    /// <summary>
    /// Counts bytes. Both computed gauges below divide by or multiply with its per-minute rate.
    /// </summary>
    [MetricInstrument("seq.ingestion.ingested_size", Unit = "By")]
    [Description("The total size of the events actually ingested.")]
    public static Int64AggregatingCounter IngestedData { get; } = _meter.CreateInt64AggregatingCounter(nameof(IngestedData));

    [MetricInstrument("seq.ingestion.invalid_payloads", Unit = "{payload}")]
    [Description("The number of authorized payloads that were rejected because of format or validation issues.")]
    public static Int64AggregatingCounter InvalidPayloads { get; } = _meter.CreateInt64AggregatingCounter(nameof(InvalidPayloads));

    [MetricInstrument("seq.ingestion.late_samples", Unit = "{sample}")]
    [Description("The number of metric samples dropped because their timestamps fell outside `storage.metricsIngestionWindowSeconds`.")]
    public static Int64AggregatingCounter LateSamples { get; } =
        _meter.CreateInt64AggregatingCounter(nameof(LateSamples));

    [MetricInstrument("seq.ingestion.average_event_size", Unit = "By")]
    [Description("The average size of the events ingested in the past minute.")]
    public static Int64ComputedGauge AverageEventBody { get; } = _meter.CreateInt64ComputedGauge(
        () =>
        {
            // Both values are per-minute rates. For example, 600 events carrying 1,200,000 bytes
            // give 2,000 bytes per event. With no events the gauge returns null instead of
            // dividing by zero.
            var totalEvents = IngestedEvents.GetAggregator().RatePerMinute;
            var totalData = IngestedData.GetAggregator().RatePerMinute;
            return totalEvents == 0 ? null : totalData / totalEvents;
        }, nameof(AverageEventBody));

    [MetricInstrument("seq.storage.write_throughput", Unit = "By/s")]
    [Description("The average write throughput in the past minute.")]
    public static Int64ComputedGauge WriteThroughput { get; } = _meter.CreateInt64ComputedGauge(
        () =>
        {
            var totalTime = EngineMetrics.WriteTimeMilliseconds.RatePerMinute;
            var totalData = IngestedData.GetAggregator().RatePerMinute;
            // The divisor is time spent writing rather than wall-clock time, so this is the speed
            // while writing. For example, 6,000,000 bytes over 3,000 ms of write time gives
            // 6,000,000 × 1000 / 3,000 = 2,000,000 B/s.
            return totalTime == 0 ? null : totalData * 1000 / totalTime;
        }, nameof(WriteThroughput));

    [MetricInstrument("seq.metrics.otlp_export_failures", Unit = "{failure}")]
    [Description("The number of failed attempts to export Seq metrics via OTLP.")]
    public static Int64Counter FailedOtlpMetricExports { get; } = _meter.CreateInt64Counter(nameof(FailedOtlpMetricExports));

    [MetricInstrument("seq.diagnostics.internal_log.dropped_events", Unit = "{event}")]
    [Description("The number of events that could not be written to Seq's internal log or metrics files.")]
    public static Int64Counter DroppedInternalLogEvents { get; } = _meter.CreateInt64Counter(nameof(DroppedInternalLogEvents));

    [MetricInstrument("seq.websocket.opened_connections", Unit = "{connection}")]
    [Description("The number of opened WebSocket connections.")]
    public static Int64Counter WebSocketsOpened { get; } = _meter.CreateInt64Counter(nameof(WebSocketsOpened));

    [MetricInstrument("seq.websocket.closed_connections", Unit = "{connection}")]
    [Description("The number of closed WebSocket connections.")]
    public static Int64Counter WebSocketsClosed { get; } = _meter.CreateInt64Counter(nameof(WebSocketsClosed));

    [MetricInstrument("seq.ingestion.duration", Unit = "s")]
    [Description("The time taken to write the accepted events from an ingestion request to storage and broadcast them.")]
    public static Histogram<IngestionAttributes> IngestionDuration { get; } = _meter.CreateHistogram<IngestionAttributes>(nameof(IngestionDuration));

    [MetricInstrument("seq.alert.check.duration", Unit = "s")]
    [Description("The time taken to check an alert, including its query and any notifications.")]
    public static Histogram<AlertCheckAttributes> AlertCheckDuration { get; } = _meter.CreateHistogram<AlertCheckAttributes>(nameof(AlertCheckDuration));

    /// <summary>
    /// Constructed directly rather than through `_meter`, and it carries no instrument or
    /// description attributes.
    /// </summary>
    public static RateCounter UnauthorizedPayloads { get; } = new();

    /// <summary>
    /// Attributes for <see cref="IngestionDuration"/> read-time aggregation.
    /// </summary>
    public readonly record struct IngestionAttributes(string Source, string? ErrorType)
        : IErrorMetricAttributes<IngestionAttributes>, IDeclaredMetricAttributes
    {
        public IngestionAttributes WithErrorType(string errorType)
        {
            // The `with` expression copies the struct and keeps `Source` unchanged.
            return this with { ErrorType = errorType };
        }

        /// <summary>
        /// With `Source` "api" and no error type this yields one pair; setting `ErrorType` adds
        /// `error.type` as a second pair.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object?>> GetAttributes()
        {
            if (ErrorType != null)
                return [new("seq.ingestion.source", Source), new("error.type", ErrorType)];

            return [new("seq.ingestion.source", Source)];
        }

        /// <summary>
        /// Static and identical for every instance; it lists every key `GetAttributes` can emit,
        /// including the optional `error.type`.
        /// </summary>
        public static IReadOnlyList<string> Keys { get; } = ["seq.ingestion.source", "error.type"];
    }

    /// <summary>
    /// Attributes for <see cref="AlertCheckDuration"/> read-time aggregation.
    /// </summary>
    public readonly record struct AlertCheckAttributes(bool Triggered, string? ErrorType)
        : IErrorMetricAttributes<AlertCheckAttributes>, IDeclaredMetricAttributes
    {
        /// <summary>
        /// Returns a copy with only `ErrorType` replaced; `Triggered` is kept.
        /// </summary>
        public AlertCheckAttributes WithErrorType(string errorType)
        {
            return this with { ErrorType = errorType };
        }

        /// <summary>
        /// `Triggered` is passed as a bool rather than a string, so it keeps its boolean type as an
        /// attribute value.
        /// </summary>
        public IEnumerable<KeyValuePair<string, object?>> GetAttributes()
        {
            if (ErrorType != null)
                return [new("seq.alert.triggered", Triggered), new("error.type", ErrorType)];

            return [new("seq.alert.triggered", Triggered)];
        }

        /// <summary>
        /// Like `IngestionAttributes.Keys`, this lists both keys, even though `error.type` appears
        /// only on failed checks.
        /// </summary>
        public static IReadOnlyList<string> Keys { get; } = ["seq.alert.triggered", "error.type"];
    }
}
