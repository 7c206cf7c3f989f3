/*
 * Builds OTLP `ResourceMetrics` snapshots from all registered metric sources and tags them with a
 * resource describing this Seq node. The constructor fills the resource attributes once. Each
 * snapshot reads every source, groups metrics by scope and then by name, and turns each named
 * series into an OTLP sum, exponential histogram or gauge. Counter and histogram values come from
 * a shared `MetricDeltas`, which is committed only after the whole snapshot is built and rolled
 * back if building throws. Each point's start time is the previous successful snapshot's time, or
 * zero for the first snapshot.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Metrics.V1;
using OpenTelemetry.Proto.Resource.V1;
using Seq.Cli.Diagnostics;
using Seq.Config;
using InternalResource = OpenTelemetry.Proto.Resource.V1.Resource;
using Metric = OpenTelemetry.Proto.Metrics.V1.Metric;
using Seq.Cluster;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Time;
using Seq.Features.OpenTelemetry;

namespace Seq.Diagnostics.Metrics;

class ResourceMetricsSnapshotBuilder
{
    readonly IEnumerable<IMetricsSource> _metricSources;
    readonly IClock _clock;
    /// <summary>
    /// Shared by every snapshot; attributes are added to it only in the constructor.
    /// </summary>
    readonly InternalResource _resource = new();
    /// <summary>
    /// Serializes snapshots so the delta bookkeeping and `_lastSnapshotTimestamp` change together.
    /// </summary>
    readonly Lock _sync = new();
    readonly MetricDeltas _deltas = new();

    /// <summary>
    /// Null until the first successful snapshot; afterwards it marks where the next snapshot's
    /// delta window begins.
    /// </summary>
    DateTime? _lastSnapshotTimestamp;

    public ResourceMetricsSnapshotBuilder(IEnumerable<IMetricsSource> metricSources, IClock clock, SeqConfig config, ISeqNode seqNode)
    {
        _metricSources = metricSources;
        _clock = clock;

        // These values can be of any type, so they go through the same `ToAnyValue` conversion
        // used for metric attributes.
        foreach (var (key, value) in DefaultLoggerConfiguration.GetOtlpResourceAttributes(config, seqNode.InstanceName))
            _resource.Attributes.Add(NewAttribute(key, ToAnyValue(value)));

        _resource.Attributes.Add(NewStringAttribute("seq.node.id", seqNode.NodeId.ToString("n")));

        _resource.Attributes.Add(NewStringAttribute("telemetry.sdk.name", "galvavo.seq"));
        _resource.Attributes.Add(NewStringAttribute("telemetry.sdk.language", "dotnet"));
        _resource.Attributes.Add(NewStringAttribute("telemetry.sdk.version", Program.Version));
    }

    /// <summary>
    /// Take a snapshot of the current metric state. Each snapshot should be submitted at most
    /// once. Where metrics have reset, a zero value will be included.
    /// </summary>
    public ResourceMetrics SnapshotResourceMetrics()
    {
        // The clock is read before the lock is taken, so a call that has to wait still stamps its
        // snapshot with the moment it was requested.
        var currentTimestamp = _clock.UtcNow;
        var resourceMetric = new ResourceMetrics { Resource = _resource };

        using var _ = _sync.EnterScope();
        // If the previous snapshot was taken 60 s before this one, every point spans those 60 s.
        // The first snapshot has no predecessor and uses 0 as its start.
        var otlpStartTimestamp = _lastSnapshotTimestamp?.DateTimeToUnixNano() ?? 0;
        var otlpTimestamp = currentTimestamp.DateTimeToUnixNano();

        try
        {
            // The query is deferred, so sources are only read when the loop below enumerates it.
            // Because that happens inside the try, an exception from any source triggers the
            // rollback. Metrics from different sources that share a scope end up in one
            // `ScopeMetrics`.
            var scopeMetricGroups = from source in _metricSources
                                    from metric in source.ReadMetrics()
                                    group metric by metric.Scope;

            foreach (var scopeMetricGroup in scopeMetricGroups)
            {
                var scopeMetric = new ScopeMetrics
                {
                    Scope = new InstrumentationScope
                    {
                        Name = scopeMetricGroup.Key,
                    }
                };

                // Metrics that share a name within a scope become one OTLP metric. Each element of
                // the series supplies its own data point, typically one per attribute set.
                foreach (var series in scopeMetricGroup.GroupBy(m => m.Name))
                {
                    var point = ToOtlpMetric(series.ToList(), otlpStartTimestamp, otlpTimestamp);
                    if (point is not null)
                        scopeMetric.Metrics.Add(point);
                }

                // The scope is added even when none of its series produced points, so a scope with
                // no metrics can appear in the output.
                resourceMetric.ScopeMetrics.Add(scopeMetric);
            }
        }
        catch
        {
            // Rolling back before rethrowing discards the delta changes from this partial
            // snapshot. Commit and the timestamp update below run only on success, so the next
            // start time stays at the last successful snapshot.
            _deltas.Rollback();
            throw;
        }

        _deltas.Commit();
        _lastSnapshotTimestamp = currentTimestamp;
        return resourceMetric;
    }

    /// <summary>
    /// Returns null when no element yields a point. The series comes from `GroupBy`, so it is never
    /// empty and `series[0]` exists.
    /// </summary>
    Metric? ToOtlpMetric(
        IReadOnlyList<Engine.Diagnostics.Metrics.Metric> series,
        ulong otlpStartTimestamp,
        ulong otlpTimestamp)
    {
        var first = series[0];
        var metric = new Metric
        {
            Name = first.Name,
            Description = first.Description,
            Unit = first.Unit ?? ""
        };

        // Only the first element's kind is checked, and it decides the representation of the whole
        // series.
        switch (first.Kind)
        {
            case MetricKind.CounterInt64:
                metric.Sum = new Sum
                {
                    AggregationTemporality = AggregationTemporality.Delta,
                    IsMonotonic = true,
                };

                foreach (var annotatedMetric in series)
                {
                    // Elements for which no delta is returned get no point in this snapshot. The
                    // point is written as a double or a long according to the delta's
                    // `IsFloatingPoint` flag.
                    if (_deltas.TryGetCounterDelta(annotatedMetric, out var delta))
                    {
                        var dataPoint = NewDataPoint(annotatedMetric, otlpStartTimestamp, otlpTimestamp);
                        if (delta.IsFloatingPoint)
                            dataPoint.AsDouble = (double) delta.Value;
                        else
                            dataPoint.AsInt = (long) delta.Value;

                        metric.Sum.DataPoints.Add(dataPoint);
                    }
                }

                // Returning null keeps sums with no points out of the scope.
                return metric.Sum.DataPoints.Count > 0 ? metric : null;

            case MetricKind.Histogram:
                metric.ExponentialHistogram = new ExponentialHistogram
                {
                    AggregationTemporality = AggregationTemporality.Delta,
                };

                foreach (var annotatedMetric in series)
                {
                    if (_deltas.TryGetHistogramDelta(annotatedMetric, out var histogramSnapshot))
                    {
                        // The converted point carries the histogram buckets, so only the
                        // timestamps and attributes are filled in here.
                        var dataPoint = HistogramConversions.ToOtlpDataPoint(histogramSnapshot);
                        dataPoint.StartTimeUnixNano = otlpStartTimestamp;
                        dataPoint.TimeUnixNano = otlpTimestamp;
                        dataPoint.Attributes.AddRange(ToOtlpAttributes(annotatedMetric.Attributes));
                        metric.ExponentialHistogram.DataPoints.Add(dataPoint);
                    }
                }

                return metric.ExponentialHistogram.DataPoints.Count > 0 ? metric : null;

            // Gauges, points and maxima are reported as gauges holding the current value, not as deltas.
            case MetricKind.Gauge:
            case MetricKind.Point:
            case MetricKind.Max:
                metric.Gauge = new Gauge();

                foreach (var annotatedMetric in series)
                {
                    var dataPoint = NewDataPoint(annotatedMetric, otlpStartTimestamp, otlpTimestamp);
                    switch (annotatedMetric.Value)
                    {
                        // `continue` skips the `Add` below, so the point just built for an
                        // unavailable value is dropped.
                        case UnavailableMetricValue:
                            continue;

                        case IInt64MetricValue asInt:
                            dataPoint.AsInt = asInt.Value;
                            break;

                        case IDoubleMetricValue asDouble:
                            dataPoint.AsDouble = asDouble.Value;
                            break;

                        default:
                            // The exception propagates to `SnapshotResourceMetrics`, which rolls
                            // back the deltas for the whole snapshot.
                            throw new Exception($"Unsupported metric gauge type `{annotatedMetric}`.");
                    }

                    metric.Gauge.DataPoints.Add(dataPoint);
                }

                return metric.Gauge.DataPoints.Count > 0 ? metric : null;

            default:
                throw new UnreachableException($"Unknown metric kind `{first.Kind}`.");
        }
    }

    /// <summary>
    /// Every number point gets the same start and end time, so all points in one snapshot share one
    /// window.
    /// </summary>
    static NumberDataPoint NewDataPoint(Engine.Diagnostics.Metrics.Metric metric, ulong otlpStartTimestamp, ulong otlpTimestamp)
    {
        var dataPoint = new NumberDataPoint
        {
            TimeUnixNano = otlpTimestamp,
            StartTimeUnixNano = otlpStartTimestamp
        };

        dataPoint.Attributes.AddRange(ToOtlpAttributes(metric.Attributes));
        return dataPoint;
    }

    static IEnumerable<KeyValue> ToOtlpAttributes(IMetricAttributes attributes)
    {
        return attributes.GetAttributes().Select(attribute => NewAttribute(attribute.Key, ToAnyValue(attribute.Value)));
    }

    static KeyValue NewStringAttribute(string key, string value)
    {
        return NewAttribute(key, new AnyValue { StringValue = value });
    }

    /// <summary>
    /// The order of the arms matters. Every numeric type is `IFormattable`, so the numeric arms
    /// must come before the `IFormattable` arm. `uint` fits in a long and becomes an integer.
    /// `ulong` can exceed `long.MaxValue`, so it becomes a double, as `decimal` does. Other
    /// formattable values, such as `DateTime`, are formatted with the invariant culture so the
    /// output does not depend on the server's locale.
    /// </summary>
    static AnyValue ToAnyValue(object? value)
    {
        return value switch
        {
            string s => new AnyValue { StringValue = s },
            byte or sbyte or short or ushort or int or uint or long => new AnyValue { IntValue = Convert.ToInt64(value) },
            decimal or ulong or float or double => new AnyValue { DoubleValue = Convert.ToDouble(value) },
            Half half => new AnyValue { DoubleValue = (double) half },
            bool b => new AnyValue { BoolValue = b },
            IFormattable formattable => new AnyValue { StringValue = formattable.ToString(null, CultureInfo.InvariantCulture) },
            _ => new AnyValue { StringValue = value.ToString() ?? "" },
        };
    }

    static KeyValue NewAttribute(string key, AnyValue value)
    {
        return new KeyValue
        {
            Key = key,
            Value = value
        };
    }
}
