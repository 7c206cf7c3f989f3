/*
 * Samples every metric from the registered sources and packages the results as Serilog log events,
 * one per distinct attribute set, all stamped with the same time and the "Metrics sampled"
 * template. Counters and exponential histograms are reported as deltas through a shared
 * MetricDeltas, and gauges as their current value. Sampling is serialized by a lock. The staged
 * deltas are committed only once every event is built; any exception rolls them back and is
 * rethrown.
 */
using Seq.Engine.Diagnostics.Metrics;
using Seq.Features.OpenTelemetry;
using Serilog.Events;
using Serilog.Parsing;

// ReSharper disable UseDeconstructionOnParameter

namespace Seq.Diagnostics.Metrics;

class MetricsLoggerSnapshotBuilder
{
    public static MessageTemplate MetricsMessageTemplate { get; } = new(
        "Metrics sampled",
        new List<MessageTemplateToken> { new TextToken("Metrics sampled") });

    readonly IEnumerable<IMetricsSource> _sources;
    readonly Lock _sync = new();
    readonly MetricDeltas _deltas = new();

    public MetricsLoggerSnapshotBuilder(IEnumerable<IMetricsSource> sources)
    {
        _sources = sources;
    }

    public IReadOnlyList<LogEvent> BuildSnapshot()
    {
        var timestamp = DateTimeOffset.Now;
        // For each attribute set, this holds the event's properties (attribute values plus metric
        // values by name) and a definition map from metric name to its kind and unit.
        Dictionary<IMetricAttributes, (Dictionary<string, LogEventPropertyValue>, Dictionary<ScalarValue, LogEventPropertyValue>)> events = [];

        using var scope = _sync.EnterScope();
        try
        {
            foreach (var metric in _sources.SelectMany(source => source.ReadMetrics()))
            {
                // A null value means there is nothing to report: a zero counter delta, an empty
                // histogram delta or an unavailable gauge. Such a metric adds no properties and on
                // its own creates no event.
                if (ToLogEventPropertyValue(metric) is not { } value)
                    continue;

                if (!events.TryGetValue(metric.Attributes, out var attributes))
                {
                    attributes = (new(), new());

                    // Attribute values become the event's initial properties, so they share one
                    // namespace with metric names.
                    foreach (var (key, val) in metric.Attributes.GetAttributes())
                        attributes.Item1.Add(key, new ScalarValue(val));

                    events.Add(metric.Attributes, attributes);
                }

                // Dictionary.Add throws when the name is already present, whether from a repeated
                // metric name or one equal to an attribute key. That aborts the sample and rolls
                // back the deltas.
                attributes.Item1.Add(metric.Name, value);
                attributes.Item2.Add(new(metric.Name), ToDefinitionLogEventPropertyValue(metric));
            }

            var logEvents = events
                .Values
                .Select(evt =>
                {
                    // The supplied converter wraps a string-keyed map as a DictionaryValue.
                    var properties = evt.Item1.ProcessDottedPropertyNames(value => new DictionaryValue(value.Select(kv => new KeyValuePair<ScalarValue, LogEventPropertyValue>(new(kv.Key), kv.Value))!));
                    // "@d" carries the kind and unit definitions for every metric in this event.
                    properties.Add("@d", new DictionaryValue(evt.Item2));
                    return LogEvent.UnstableAssembleFromParts(
                        timestamp,
                        LogEventLevel.Information,
                        null,
                        MetricsMessageTemplate,
                        properties,
                        default,
                        default);
                })
                .ToList();

            // Committing only after all events exist means the baselines move only for a sample
            // that is actually returned.
            _deltas.Commit();

            return logEvents;
        }
        catch
        {
            _deltas.Rollback();
            throw;
        }
    }

    static DictionaryValue ToDefinitionLogEventPropertyValue(Metric metric)
        => new([
            new KeyValuePair<ScalarValue, LogEventPropertyValue>(new("kind"), new ScalarValue(ToDefinitionKind(metric.Kind))),
            new KeyValuePair<ScalarValue, LogEventPropertyValue>(new("unit"), new ScalarValue(metric.Unit)),
        ]);

    /// <summary>
    /// Any kind other than Sum and Exponential is described as "Gauge".
    /// </summary>
    static string ToDefinitionKind(MetricKind kind)
        => kind switch
        {
            MetricKind.Sum => "Sum",
            MetricKind.Exponential => "Exponential",
            _ => "Gauge",
        };

    LogEventPropertyValue? ToLogEventPropertyValue(Metric metric)
    {
        switch (metric.Kind)
        {
            case MetricKind.Sum:
            {
                if (!_deltas.TryGetCounterDelta(metric, out var value))
                    return null;
        
                // Whether the integer or floating-point form is used follows the counter's own
                // IsFloatingPoint flag.
                return value.IsFloatingPoint
                    ? new ScalarValue((double)value.Value)
                    : new ScalarValue((long)value.Value);
            }
            case MetricKind.Exponential:
            {
                if (!_deltas.TryGetHistogramDelta(metric, out var histogram))
                    return null;
                
                return ToLogEventPropertyValue(histogram.ToSeqDataPoint());
            }
            default:
            {
                // Gauges are not differenced. An unsupported value type throws, which rolls back
                // the whole sample.
                var value = metric.Value switch
                {
                    UnavailableMetricValue => null,
                    IInt64MetricValue int64MetricValue => new ScalarValue(int64MetricValue.Value),
                    IDoubleMetricValue double64MetricValue => new ScalarValue(double64MetricValue.Value),
                    _ => throw new ArgumentOutOfRangeException(nameof(metric), $"Unsupported metric value type `{metric.Value.GetType()}`.")
                };

                return value;
            }
        }
    }

    /// <summary>
    /// Min, max and bucket midpoints are rounded to three significant figures, while sum and count
    /// stay exact.
    /// </summary>
    static StructureValue ToLogEventPropertyValue(SeqExponentialHistogramDataPoint histogram)
        => new([
            new LogEventProperty("min", new ScalarValue(RoundToSignificantFigures(histogram.min))),
            new LogEventProperty("max", new ScalarValue(RoundToSignificantFigures(histogram.max))),
            new LogEventProperty("sum", new ScalarValue(histogram.sum)),
            new LogEventProperty("count", new ScalarValue(histogram.count)),
            new LogEventProperty("scale", new ScalarValue(histogram.scale)),
            new LogEventProperty("buckets", new SequenceValue(histogram.buckets.Select(bucket => new StructureValue([new("midpoint", new ScalarValue(RoundToSignificantFigures(bucket.midpoint))), new LogEventProperty("count", new ScalarValue(bucket.count))])))),
        ]);

    /// <summary>
    /// Rounds to the given number of significant figures, with halves going away from zero. For
    /// 12345 with three figures, floor(log10) is 4, so decimalPlaces is -2; the value is divided by
    /// 100, rounded to 123 and scaled back to 12300. For 0.0012345, decimalPlaces is 5, giving
    /// 0.00123.
    /// </summary>
    internal static decimal RoundToSignificantFigures(decimal value, int figures = 3)
    {
        // Zero has no logarithm, so it is returned directly.
        if (value == 0)
            return 0;

        var decimalPlaces = figures - 1 - (int)Math.Floor(Math.Log10((double)Math.Abs(value)));
        if (decimalPlaces >= 0)
            return Math.Round(value, Math.Min(decimalPlaces, 28), MidpointRounding.AwayFromZero);

        var factor = (decimal)Math.Pow(10, -decimalPlaces);
        return Math.Round(value / factor, MidpointRounding.AwayFromZero) * factor;
    }
}
