/*
 * Converts an OTLP metrics export request into flat series events, one batch of events per
 * resource and instrumentation scope. For each scope, ReadFromServiceRequest sends every data
 * point through the Map*DataPoint methods into MapDataPoint, which files the point in a
 * MetricPayload. The payload groups points by their attribute set and timestamp, and then by
 * metric name. MetricPayload.Samples then lays each group out into one or more rows, and each row
 * becomes a StructuredEvent carrying the resource, scope and per-metric definitions. Every event
 * is encoded and size-checked, and one oversized event fails the whole request.
 */
using System.Diagnostics.CodeAnalysis;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Metrics.V1;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.InputOutput.Ingestion;
using Serilog.Events;

namespace Seq.Features.OpenTelemetry;

#nullable enable

class OpenTelemetryMetricMapping : IOpenTelemetryServiceRequestMapping<ExportMetricsServiceRequest>
{
    /// <summary>
    /// Passed to the timestamp conversion in MapDataPoint.
    /// </summary>
    readonly IClock _clock;

    public OpenTelemetryMetricMapping(IClock clock)
    {
        _clock = clock;
    }

    /// <summary>
    /// Every event this mapping produces is tagged with this schema when it is added to the output.
    /// </summary>
    public StorageSchema Schema => StorageSchema.Series;
    
    public bool ReadFromServiceRequest(
        ExportMetricsServiceRequest request,
        ulong rawEventMaximumContentLength,
        ITimestampPolicy timestampPolicy,
        IReadOnlyList<EventProperty> appliedProperties,
        [NotNullWhen(true)] out (FlatEvent, StorageSchema)[]? events,
        [NotNullWhen(false)] out string? errorMessage)
    {
        // Assigned up front so the early return after a failed encode still leaves the out
        // parameter set to null.
        events = null;
        
        var output = new List<(FlatEvent, StorageSchema)>();

        foreach (var resourceMetrics in request.ResourceMetrics)
        {
            var resourceAttributes = OpenTelemetryMappingHelpers.CollectAttributes(resourceMetrics.Resource?.Attributes);
            foreach (var scopeMetrics in resourceMetrics.ScopeMetrics)
            {
                var scopeAttributes = OpenTelemetryMappingHelpers.CollectScopeAttributes(scopeMetrics.Scope);
                
                // A fresh payload per scope means points from different scopes never share an
                // event, even when their attributes and timestamps match.
                var payload = new MetricPayload
                {
                    Events = new(),
                };
                
                foreach (var metric in scopeMetrics.Metrics)
                {
                    if (metric.Sum is {} sum)
                    {
                        foreach (var point in sum.DataPoints)
                        {
                            MapSumDataPoint(timestampPolicy, metric, point, payload);
                        }
                    }

                    if (metric.Gauge is {} gauge)
                    {
                        foreach (var point in gauge.DataPoints)
                        {
                            MapGaugeDataPoint(timestampPolicy, metric, point, payload);
                        }
                    }

                    if (metric.ExponentialHistogram is {} exponentialHistogram)
                    {
                        foreach (var point in exponentialHistogram.DataPoints)
                        {
                            MapExponentialHistogramDataPoint(timestampPolicy, metric, point, payload);
                        }
                    }

                    if (metric.Histogram is {} histogram)
                    {
                        foreach (var point in histogram.DataPoints)
                        {
                            MapHistogramDataPoint(timestampPolicy, metric, point, payload);
                        }
                    }
                }

                // Each yielded tuple is one row for one attribute set and timestamp. A metric with
                // several points under the same key spreads across several rows rather than
                // overwriting itself.
                foreach (var (eventKey, samples) in payload.Samples())
                {
                    // A copy of the key's attributes, so the key dictionary that MetricPayload
                    // uses for grouping is never mutated.
                    var properties = new Dictionary<string, object?>(eventKey.Properties);

                    var metricContentProperties = new Dictionary<string, object?>();

                    foreach (var (metricKey, metricValue) in samples)
                    {
                        // Each column for the same event key writes into its own copy of the
                        // attribute dictionary, so values from other columns do not carry over.
                        properties[metricKey.Name] = metricValue.Value is float or double
                            ? Serializer.TranscodeDouble((double) metricValue.Value)
                            : metricValue.Value;

                        // A metric whose name fails this check is still written as a property
                        // above, but it gets no definition entry.
                        if (IsValidMetricName(metricKey.Name))
                        {
                            var metricContentInstance = new Dictionary<string, object?>
                            {
                                { "kind", metricValue.Kind },
                            };

                            if (!string.IsNullOrEmpty(metricValue.Description))
                                metricContentInstance["description"] = metricValue.Description;

                            if (!string.IsNullOrEmpty(metricValue.Unit))
                                metricContentInstance["unit"] = metricValue.Unit;

                            metricContentProperties[metricKey.Name] = metricContentInstance;
                        }
                    }

                    // Runs after all metric values are written, so both dotted attribute names and
                    // dotted metric names are nested together.
                    properties = UnflattenDottedPropertyNames.ProcessDottedPropertyNames(properties);
                    
                    // Applied after unflattening, so these properties overwrite any attribute or
                    // metric value with the same top-level name.
                    foreach (var property in appliedProperties)
                    {
                        properties[property.Name] = property.Value;
                    }

                    // Metric events have no message, trace or span, and are always recorded at
                    // Verbose level. The definitions map carries the kind, description and unit of
                    // each metric in the row.
                    var evt = new StructuredEvent(
                        utcTimestamp: eventKey.Timestamp,
                        arrivalOrder: 0,
                        eventType: null,
                        level: nameof(LogEventLevel.Verbose),
                        exception: null,
                        message: null,
                        messageTemplate: null,
                        properties: properties,
                        renderings: null,
                        traceId: null,
                        spanId: null,
                        resource: resourceAttributes,
                        scope: scopeAttributes,
                        spanStart: null,
                        parentSpanId: null,
                        spanKind: null,
                        spanLinks: null,
                        definitions: metricContentProperties);
                    
                    // Stops at the first oversized event. Events already added to output are
                    // discarded, and events stays null.
                    if (!TryEncode(evt, rawEventMaximumContentLength, out var flat, out errorMessage))
                        return false;
                    
                    output.Add((flat.Value, Schema));
                }
            }
        }
        
        // Reached only when every row encoded within the size limit. An empty request yields an
        // empty array and true.
        events = output.ToArray();
        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Names without a dot always pass. Dotted names pass only when UnflattenDottedPropertyNames
    /// accepts them as dotted identifiers.
    /// </summary>
    static bool IsValidMetricName(string name)
    {
        return !name.Contains('.') || UnflattenDottedPropertyNames.IsDottedIdentifier(name);
    }
    
    /// <summary>
    /// Only delta sums are kept as "Sum". Sums with any other temporality are recorded with the
    /// "Gauge" kind.
    /// </summary>
    void MapSumDataPoint(ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, NumberDataPoint point, MetricPayload metricPayload)
    {
        MapNumberDataPoint(metric.Sum.AggregationTemporality == global::OpenTelemetry.Proto.Metrics.V1.AggregationTemporality.Delta ? "Sum" : "Gauge", timestampPolicy, metric, point, metricPayload);
    }
    
    void MapGaugeDataPoint(ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, NumberDataPoint point, MetricPayload metricPayload)
    {
        MapNumberDataPoint("Gauge", timestampPolicy, metric, point, metricPayload);
    }
    
    void MapNumberDataPoint(string ty, ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, NumberDataPoint point, MetricPayload metricPayload)
    {
        // The cast to object keeps an integer value as a boxed long. Without it, the conditional's
        // type would be double and integer points would be converted.
        MapDataPoint(
            ty,
            timestampPolicy,
            metric,
            point.Attributes,
            point.TimeUnixNano,
            point.HasAsInt ? (object)point.AsInt : point.AsDouble,
            metricPayload);
    }
    
    /// <summary>
    /// Delta histograms keep the full converted data point under "Exponential". For any other
    /// temporality, only its count field is recorded, as a "Gauge".
    /// </summary>
    void MapExponentialHistogramDataPoint(ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, ExponentialHistogramDataPoint point, MetricPayload metricPayload)
    {
        var v = SeqExponentialHistogramDataPoint.FromOtlp(point);
        
        if (metric.ExponentialHistogram.AggregationTemporality == global::OpenTelemetry.Proto.Metrics.V1.AggregationTemporality.Delta)
            MapDataPoint("Exponential", timestampPolicy, metric, point.Attributes, point.TimeUnixNano, v, metricPayload);
        else
            MapDataPoint("Gauge", timestampPolicy, metric, point.Attributes, point.TimeUnixNano, v.count, metricPayload);
    }
    
    /// <summary>
    /// Same split as the exponential case: a delta keeps the whole fixed-bucket point as "Fixed",
    /// while other temporalities keep only the count as a "Gauge".
    /// </summary>
    void MapHistogramDataPoint(ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, HistogramDataPoint point, MetricPayload metricPayload)
    {
        var v = SeqFixedHistogramDataPoint.FromOtlp(point);
        
        if (metric.Histogram.AggregationTemporality == global::OpenTelemetry.Proto.Metrics.V1.AggregationTemporality.Delta)
            MapDataPoint("Fixed", timestampPolicy, metric, point.Attributes, point.TimeUnixNano, v, metricPayload);
        else
            MapDataPoint("Gauge", timestampPolicy, metric, point.Attributes, point.TimeUnixNano, v.count, metricPayload);
    }

    /// <summary>
    /// Appends one value to the payload, under the key formed by the point's attributes and
    /// timestamp and then under the metric's name. MetricPayload and its nested structs hold
    /// references to the same dictionaries and lists, so these additions are visible to the
    /// caller's payload without copying anything back.
    /// </summary>
    void MapDataPoint(string ty, ITimestampPolicy timestampPolicy, global::OpenTelemetry.Proto.Metrics.V1.Metric metric, Google.Protobuf.Collections.RepeatedField<global::OpenTelemetry.Proto.Common.V1.KeyValue> attributes, ulong timeUnixNano, object v, MetricPayload metricPayload)
    {
        // Only the first element of the unpacked tuple, the property dictionary, is used. It
        // becomes part of the grouping key.
        var properties = OpenTelemetryMappingHelpers.UnpackAttributes(attributes).Item1;

        // The point's start time is not used. The nanosecond timestamp is converted with a zero
        // second argument, together with the injected clock.
        var timestamp = OpenTelemetryConvert.TimestampPairToDateTime(timeUnixNano, 0, _clock);
        
        // When the policy prefers the server time, it replaces the point's own time, which also
        // changes which group the point joins.
        if (timestampPolicy.UseServerTimestamp(timestamp, out var serverTimestamp))
            timestamp = serverTimestamp.Value.UtcDateTime;
        
        var eventKey = new MetricEventKey
        {
            Properties = properties,
            Timestamp = timestamp,
        };

        var sampleKey = new MetricSampleKey
        {
            Name = metric.Name,
        };

        var metricValue = new MetricValue
        {
            Kind = ty,
            Description = metric.Description,
            Unit = metric.Unit,
            Value = v,
        };

        // The first point for a given attribute set and timestamp creates the group. Later points
        // with an equal key join it.
        if (!metricPayload.Events.TryGetValue(eventKey, out var evt))
        {
            evt = new()
            {
                Samples = new(),
            };
            
            metricPayload.Events[eventKey] = evt;
        }

        if (!evt.Samples.TryGetValue(sampleKey, out var sample))
        {
            sample = new()
            {
                Values = [],
            };

            evt.Samples[sampleKey] = sample;
        }
        
        // Values keep arrival order. That order decides which row each value lands in when Samples
        // lays them out.
        sample.Values.Add(metricValue);
    }

    /// <summary>
    /// Encodes one event and rejects it when its encoded length is greater than the limit. A length
    /// equal to the limit is accepted.
    /// </summary>
    static bool TryEncode(StructuredEvent structuredEvent, ulong rawEventMaximumContentLength, [NotNullWhen(true)] out FlatEvent? flatEvent, [NotNullWhen(false)] out string? errorMessage)
    {
        var flat = EventEncoder.Encode(structuredEvent);

        if ((ulong)flat.Value.Length > rawEventMaximumContentLength)
        {
            errorMessage = "A `Metric` exceeded the maximum event body size.";
            flatEvent = null;
            return false;
        }

        flatEvent = flat;
        errorMessage = null;
        return true;
    }

    readonly struct MetricPayload
    {
        public Dictionary<MetricEventKey, MetricEvent> Events { get; init; }

        /// <summary>
        /// Builds rows by position. For example, if a key has metric a with values [a1, a2] and
        /// metric b with [b1], row 0 is [(a, a1), (b, b1)] and row 1 is [(a, a2)]. Two events are
        /// produced, and b is absent from the second.
        /// </summary>
        public IEnumerable<(MetricEventKey Key, List<(MetricSampleKey MetricKey, MetricValue Value)> Samples)> Samples()
        {
            foreach (var (eventKey, evt) in Events)
            {
                var sampleMatrix = new List<List<(MetricSampleKey, MetricValue)>>();
                
                foreach (var (sampleKey, sample) in evt.Samples)
                {
                    var column = 0;
                    
                    foreach (var value in sample.Values)
                    {
                        // A new row is opened only when a metric has more values than any metric
                        // seen before it under this key.
                        if (sampleMatrix.Count == column)
                            sampleMatrix.Add([]);
                        
                        sampleMatrix[column].Add((sampleKey, value));
                        
                        column += 1;
                    }
                }

                foreach (var samples in sampleMatrix)
                {
                    yield return (eventKey, samples);
                }
            }
        }
    }

    /// <summary>
    /// Groups points by timestamp and attribute set. The attributes are compared pair by pair in
    /// enumeration order, so equal keys need their attributes in the same order.
    /// </summary>
    readonly struct MetricEventKey
        : IEquatable<MetricEventKey>
    {
        public bool Equals(MetricEventKey other)
        {
            return Timestamp.Equals(other.Timestamp) && Properties.SequenceEqual(other.Properties);
        }

        public override bool Equals(object? obj)
        {
            return obj is MetricEventKey other && Equals(other);
        }

        /// <summary>
        /// Combines the timestamp with each attribute pair in enumeration order, matching the
        /// order-sensitive comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = Timestamp.GetHashCode();

            foreach (var property in Properties)
            {
                hashCode = HashCode.Combine(hashCode, property.GetHashCode());
            }

            return hashCode;
        }

        public Dictionary<string, object?> Properties { get; init; }
        public DateTime Timestamp { get; init; }
    }

    readonly struct MetricEvent
    {
        /// <summary>
        /// Keyed by metric name, so all points of one metric under a given key share one
        /// MetricSample.
        /// </summary>
        public Dictionary<MetricSampleKey, MetricSample> Samples { get; init; }
    }

    /// <summary>
    /// Record-struct equality on Name alone, so samples are distinguished only by metric name,
    /// whatever their kind or unit.
    /// </summary>
    readonly record struct MetricSampleKey(
        string Name);
    
    readonly struct MetricSample
    {
        public List<MetricValue> Values { get; init; }
    }
    
    /// <summary>
    /// Kind is "Sum", "Gauge", "Exponential" or "Fixed". Value holds a boxed long, a double, a
    /// histogram data point or a count, depending on the kind.
    /// </summary>
    readonly record struct MetricValue(
        string Kind,
        string Description,
        string Unit,
        object? Value
    );
}
