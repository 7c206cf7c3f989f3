/*
 * Checks that an OTLP log export request survives serialization to protobuf bytes and parsing
 * back. The request nests one resource, one scope and one log record. The record carries
 * timestamps, severity, a templated body, scalar and array attributes, trace and span ids, and
 * flags. Whole-message equality is checked first, then fields one by one.
 */
using Google.Protobuf;
using OpenTelemetry.Proto.Collector.Logs.V1;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Resource.V1;
using Xunit;

namespace Seq.Tests.OpenTelemetry;

public class ExportLogsServiceRequestTests
{
    [Fact]
    public void RequestRoundTripsThroughItsBinaryForm()
    {
        // The two timestamps differ only in their last nanosecond and are far beyond what a double
        // holds exactly, so the round trip must keep them as 64-bit integers.
        var record = new LogRecord
        {
            TimeUnixNano = 1_700_000_000_000_000_001,
            ObservedTimeUnixNano = 1_700_000_000_000_000_002,
            SeverityNumber = SeverityNumber.Warn,
            SeverityText = "Warning",
            Body = new AnyValue { StringValue = "Disk {Drive} is nearly full" },
            Attributes =
            {
                new KeyValue { Key = "Drive", Value = new AnyValue { StringValue = "C:" } },
                new KeyValue { Key = "FreeBytes", Value = new AnyValue { IntValue = 42 } },
                new KeyValue
                {
                    Key = "Tags",
                    Value = new AnyValue { ArrayValue = new ArrayValue { Values = { new AnyValue { BoolValue = true }, new AnyValue { DoubleValue = 0.5 } } } }
                }
            },
            TraceId = ByteString.CopyFrom(Enumerable.Range(1, 16).Select(i => (byte)i).ToArray()),
            SpanId = ByteString.CopyFrom(Enumerable.Range(1, 8).Select(i => (byte)i).ToArray()),
            Flags = 1
        };

        var request = new ExportLogsServiceRequest
        {
            ResourceLogs =
            {
                new ResourceLogs
                {
                    Resource = new Resource { Attributes = { new KeyValue { Key = "service.name", Value = new AnyValue { StringValue = "checkout" } } } },
                    ScopeLogs =
                    {
                        new ScopeLogs
                        {
                            Scope = new InstrumentationScope { Name = "Checkout.Orders", Version = "1.2.3" },
                            LogRecords = { record }
                        }
                    }
                }
            }
        };

        // ToByteArray gives the wire form, and Parser.ParseFrom reads it into a new message
        // instance.
        var parsed = ExportLogsServiceRequest.Parser.ParseFrom(request.ToByteArray());

        // Generated protobuf messages compare by value, so this one check covers every field,
        // including the nested ones.
        Assert.Equal(request, parsed);
        var resourceLogs = Assert.Single(parsed.ResourceLogs);
        Assert.Equal("checkout", Assert.Single(resourceLogs.Resource.Attributes).Value.StringValue);
        var scopeLogs = Assert.Single(resourceLogs.ScopeLogs);
        Assert.Equal("Checkout.Orders", scopeLogs.Scope.Name);
        Assert.Equal("1.2.3", scopeLogs.Scope.Version);
        var log = Assert.Single(scopeLogs.LogRecords);
        Assert.Equal(record.TimeUnixNano, log.TimeUnixNano);
        Assert.Equal(record.ObservedTimeUnixNano, log.ObservedTimeUnixNano);
        Assert.Equal(SeverityNumber.Warn, log.SeverityNumber);
        Assert.Equal("Warning", log.SeverityText);
        Assert.Equal("Disk {Drive} is nearly full", log.Body.StringValue);
        // Repeated fields keep their order across the round trip, which is why the attributes
        // below can be read by index 1 and 2.
        Assert.Equal(["Drive", "FreeBytes", "Tags"], log.Attributes.Select(a => a.Key));
        Assert.Equal(42, log.Attributes[1].Value.IntValue);
        Assert.Equal(0.5, log.Attributes[2].Value.ArrayValue.Values[1].DoubleValue);
        Assert.Equal(record.TraceId, log.TraceId);
        Assert.Equal(record.SpanId, log.SpanId);
        Assert.Equal(1u, log.Flags);
    }
}
