/*
 * Checks how OTLP trace and metric requests become stored events. OpenTelemetryTraceMapping turns
 * a span into a stream-schema event with trace fields, level and links, and gives a span's own
 * event the span's level. OpenTelemetryMetricMapping merges data points that share an instant and
 * an attribute set into series-schema events: the values become properties, and the definitions
 * hold kind and unit. Each call gets a clock, a policy that keeps client timestamps and the
 * Applied properties. It returns false with an error message when the request is refused, and the
 * flat events are decoded for comparison.
 */
using Google.Protobuf;
using OpenTelemetry.Proto.Collector.Metrics.V1;
using OpenTelemetry.Proto.Collector.Trace.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Metrics.V1;
using OpenTelemetry.Proto.Trace.V1;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Flat;
using Seq.Engine.Time;
using Seq.Features.OpenTelemetry;
using Seq.InputOutput.Ingestion;

namespace Seq.Tests.OpenTelemetry;

public class OpenTelemetryMappingTests
{
    /// <summary>
    /// End of the test span; start and event times are offsets back from it.
    /// </summary>
    static readonly DateTime End = new(2026, 1, 1, 10, 0, 1, DateTimeKind.Utc);
    /// <summary>
    /// Properties the mappings add to the events they produce; several tests check that Environment
    /// reaches the decoded event.
    /// </summary>
    static readonly EventProperty[] Applied = [new("Environment") { Value = "Production" }];

    /// <summary>
    /// Nanoseconds since the Unix epoch: a tick is 100 ns, so the tick count is multiplied by 100.
    /// </summary>
    static ulong UnixNano(DateTime t) => (ulong)(t - DateTime.UnixEpoch).Ticks * 100;

    static KeyValue Attribute(string key, string value) => new() { Key = key, Value = new AnyValue { StringValue = value } };

    [Fact]
    public void AFailedSpanBecomesAStreamEventWithItsTraceFields()
    {
        // Bytes 1 to 16, which the decoded event shows as the lowercase hex
        // 0102030405060708090a0b0c0d0e0f10.
        var traceId = ByteString.CopyFrom(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray());
        var span = new Span
        {
            TraceId = traceId,
            SpanId = ByteString.CopyFrom([1, 2, 3, 4, 5, 6, 7, 8]),
            ParentSpanId = ByteString.CopyFrom([8, 7, 6, 5, 4, 3, 2, 1]),
            Name = "GET /orders",
            Kind = Span.Types.SpanKind.Server,
            StartTimeUnixNano = UnixNano(End.AddSeconds(-1)),
            EndTimeUnixNano = UnixNano(End),
            Status = new Status { Code = Status.Types.StatusCode.Error, Message = "Timed out" },
            Links = { new Span.Types.Link { TraceId = traceId, SpanId = ByteString.CopyFrom([9, 9, 9, 9, 9, 9, 9, 9]) } }
        };
        var request = new ExportTraceServiceRequest { ResourceSpans = { new ResourceSpans { ScopeSpans = { new ScopeSpans { Spans = { span } } } } } };

        // When the call returns false, error carries the reason, and it becomes the assertion
        // message.
        Assert.True(new OpenTelemetryTraceMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out var events, out var error), error);

        var (flat, schema) = Assert.Single(events);
        Assert.Equal(StorageSchema.Stream, schema);
        var evt = EventEncoder.Decode(flat);
        // The event takes the span's end as its timestamp and keeps the start as SpanStart. An
        // Error status gives level ERROR, with the status message in Exception.
        Assert.Equal(End, evt.Timestamp);
        Assert.Equal(End.AddSeconds(-1), evt.SpanStart);
        Assert.Equal("0102030405060708090a0b0c0d0e0f10", evt.TraceId);
        Assert.Equal("0807060504030201", evt.ParentSpanId);
        Assert.Equal("Server", evt.SpanKind);
        Assert.Equal(("ERROR", "Timed out"), (evt.Level, evt.Exception));
        Assert.Equal("GET /orders", evt.Message);
        // Each link decodes as a dictionary with lowercase keys, its span id in hex: eight bytes
        // of 9 become 0909090909090909.
        Assert.Equal("0909090909090909", ((IReadOnlyDictionary<string, object?>)Assert.Single(evt.SpanLinks!)!)["spanid"]);
        Assert.Equal("Production", evt.Properties["Environment"]);

        // Emptying the trace id of the same span makes the whole request refused with this
        // message.
        span.TraceId = ByteString.Empty;
        Assert.False(new OpenTelemetryTraceMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out _, out error));
        Assert.Equal("Spans must carry a trace id.", error);
    }

    /// <summary>
    /// The span event has no level of its own, so it takes ERROR from the span's Error status.
    /// events[0] holds that span event.
    /// </summary>
    [Fact]
    public void AnOrdinaryEventOfAFailedSpanTakesTheSpanLevel()
    {
        var span = new Span
        {
            TraceId = ByteString.CopyFrom(Enumerable.Range(1, 16).Select(b => (byte)b).ToArray()),
            SpanId = ByteString.CopyFrom([1, 2, 3, 4, 5, 6, 7, 8]),
            Name = "GET /orders",
            StartTimeUnixNano = UnixNano(End.AddSeconds(-1)),
            EndTimeUnixNano = UnixNano(End),
            Status = new Status { Code = Status.Types.StatusCode.Error },
            Events = { new Span.Types.Event { Name = "Cache missed", TimeUnixNano = UnixNano(End.AddSeconds(-0.5)) } }
        };
        var request = new ExportTraceServiceRequest { ResourceSpans = { new ResourceSpans { ScopeSpans = { new ScopeSpans { Spans = { span } } } } } };

        Assert.True(new OpenTelemetryTraceMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out var events, out var error), error);

        var embedded = EventEncoder.Decode(events[0].Item1);
        Assert.Equal(("Cache missed", "ERROR"), (embedded.Message, embedded.Level));
    }

    /// <summary>
    /// Three metrics at one instant with the same queue attribute merge into a single series event,
    /// each value stored under its metric's name. Definitions record each metric's kind and unit:
    /// the delta Sum stays Sum, while the cumulative Sum is defined as Gauge.
    /// </summary>
    [Fact]
    public void MetricPointsOfOneInstantAndAttributeSetBecomeOneSeriesEventWithTheirDefinitions()
    {
        var time = UnixNano(End);
        var request = new ExportMetricsServiceRequest
        {
            ResourceMetrics = { new ResourceMetrics { ScopeMetrics = { new ScopeMetrics { Metrics =
            {
                new Metric { Name = "queue_length", Unit = "{item}", Gauge = new Gauge { DataPoints = { new NumberDataPoint { TimeUnixNano = time, AsInt = 12, Attributes = { Attribute("queue", "orders") } } } } },
                new Metric { Name = "processed", Sum = new Sum { AggregationTemporality = AggregationTemporality.Delta, DataPoints = { new NumberDataPoint { TimeUnixNano = time, AsDouble = 3.5, Attributes = { Attribute("queue", "orders") } } } } },
                new Metric { Name = "processed_total", Sum = new Sum { AggregationTemporality = AggregationTemporality.Cumulative, DataPoints = { new NumberDataPoint { TimeUnixNano = time, AsInt = 40, Attributes = { Attribute("queue", "orders") } } } } }
            } } } } }
        };

        Assert.True(new OpenTelemetryMetricMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out var events, out var error), error);

        var (flat, schema) = Assert.Single(events);
        Assert.Equal(StorageSchema.Series, schema);
        var evt = EventEncoder.Decode(flat);
        Assert.Equal(End, evt.Timestamp);
        Assert.Equal("orders", evt.Properties["queue"]);
        // Integer points decode as decimals, so AsInt 12 reads back as 12m.
        Assert.Equal(12m, evt.Properties["queue_length"]);
        Assert.Equal("Production", evt.Properties["Environment"]);
        var definitions = evt.Definitions!.ToDictionary(d => d.Key, d => (IReadOnlyDictionary<string, object?>)d.Value!);
        Assert.Equal(("Gauge", "{item}"), (definitions["queue_length"]["kind"], definitions["queue_length"]["unit"]));
        Assert.Equal("Sum", definitions["processed"]["kind"]);
        Assert.Equal("Gauge", definitions["processed_total"]["kind"]);
    }

    /// <summary>
    /// Two queue_length points at the same instant cannot share one property, so the second point
    /// starts a new event. queue_capacity joins only the first event, giving (12, 100) and then 15
    /// on its own.
    /// </summary>
    [Fact]
    public void AMetricReportedTwiceAtOneInstantGivesEventsWithOnlyTheirOwnValues()
    {
        var time = UnixNano(End);
        var request = new ExportMetricsServiceRequest
        {
            ResourceMetrics = { new ResourceMetrics { ScopeMetrics = { new ScopeMetrics { Metrics =
            {
                new Metric { Name = "queue_length", Gauge = new Gauge { DataPoints = { new NumberDataPoint { TimeUnixNano = time, AsInt = 12 }, new NumberDataPoint { TimeUnixNano = time, AsInt = 15 } } } },
                new Metric { Name = "queue_capacity", Gauge = new Gauge { DataPoints = { new NumberDataPoint { TimeUnixNano = time, AsInt = 100 } } } }
            } } } } }
        };

        Assert.True(new OpenTelemetryMetricMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out var events, out var error), error);

        Assert.Equal(2, events.Length);
        var (first, second) = (EventEncoder.Decode(events[0].Item1), EventEncoder.Decode(events[1].Item1));
        Assert.Equal((12m, 100m), (first.Properties["queue_length"], first.Properties["queue_capacity"]));
        Assert.Equal(15m, second.Properties["queue_length"]);
        Assert.False(second.Properties.ContainsKey("queue_capacity"));
    }

    /// <summary>
    /// A delta exponential histogram point with no count or buckets still yields an event. Its
    /// summary decodes as a dictionary whose min, max and count are all zero.
    /// </summary>
    [Fact]
    public void AnIdleExponentialHistogramPointIsStored()
    {
        var request = new ExportMetricsServiceRequest
        {
            ResourceMetrics = { new ResourceMetrics { ScopeMetrics = { new ScopeMetrics { Metrics =
            {
                new Metric { Name = "request_duration", ExponentialHistogram = new ExponentialHistogram { AggregationTemporality = AggregationTemporality.Delta, DataPoints = { new ExponentialHistogramDataPoint { TimeUnixNano = UnixNano(End) } } } }
            } } } } }
        };

        Assert.True(new OpenTelemetryMetricMapping(SystemClock.Instance).ReadFromServiceRequest(request, 256_000, new AlwaysUseClientTimestamps(), Applied, out var events, out var error), error);

        var histogram = (IReadOnlyDictionary<string, object?>)EventEncoder.Decode(Assert.Single(events).Item1).Properties["request_duration"]!;
        Assert.Equal((0m, 0m, 0m), (histogram["min"], histogram["max"], histogram["count"]));
    }
}
