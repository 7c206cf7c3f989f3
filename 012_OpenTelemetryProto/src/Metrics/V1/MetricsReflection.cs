/*
 * Builds, once per process, the protobuf file descriptor that gives reflection access to the
 * metrics message and enum types of this namespace. The static constructor decodes an embedded
 * base64 payload into descriptor bytes. It then passes those bytes, the common and resource
 * descriptors they depend on, and a table of generated CLR types, parsers and property names to
 * FileDescriptor.FromGeneratedCode. The result goes into a private static field that the public
 * Descriptor property returns, and C# runs the static constructor before any static member is
 * first used.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Designer generated code
namespace OpenTelemetry.Proto.Metrics.V1 {
#region Messages
/// <summary>Reflection field for the proto file 'opentelemetry/proto/metrics/v1/metrics.proto'</summary>
public static class MetricsReflection {

  #region Descriptor
  /// <summary>
  /// Assigned once, by the static constructor, and only read afterward through the Descriptor
  /// getter. The assignment is the constructor's last step, so if decoding or descriptor building
  /// throws, the field is never set. The runtime then reports a TypeInitializationException on each
  /// later use of this class, so callers do not get a null.
  /// </summary>
  private static pbr::FileDescriptor descriptor;

  /// <summary>Reflection descriptor for the generated code file</summary>
  public static pbr::FileDescriptor Descriptor {
    // No lazy check or lock is needed here, because the language guarantees the static constructor
    // has finished before this getter first runs. Every call returns the same instance that the
    // constructor built, or, if initialization failed, raises a TypeInitializationException.
    get { return descriptor; }
  }

  #endregion
  #region Static initializers

  /// <summary>Static initializer.</summary>
  static MetricsReflection() {
    // The serialized descriptor is kept as a sequence of base64 string literals that string.Concat
    // joins into one text before decoding. Convert.FromBase64String throws a FormatException if
    // the joined text is malformed, and that exception aborts type initialization. Edits to these
    // literals must stay consistent with the type table passed below, because the descriptor built
    // from these bytes is matched to those CLR types.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
          "CixvcGVudGVsZW1ldHJ5L3Byb3RvL21ldHJpY3MvdjEvbWV0cmljcy5wcm90",
          "bxIeb3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxGipvcGVudGVsZW1l",
          "dHJ5L3Byb3RvL2NvbW1vbi92MS9jb21tb24ucHJvdG8aLm9wZW50ZWxlbWV0",
          "cnkvcHJvdG8vcmVzb3VyY2UvdjEvcmVzb3VyY2UucHJvdG8iWAoLTWV0cmlj",
          "c0RhdGESSQoQcmVzb3VyY2VfbWV0cmljcxgBIAMoCzIvLm9wZW50ZWxlbWV0",
          "cnkucHJvdG8ubWV0cmljcy52MS5SZXNvdXJjZU1ldHJpY3MirwEKD1Jlc291",
          "cmNlTWV0cmljcxI7CghyZXNvdXJjZRgBIAEoCzIpLm9wZW50ZWxlbWV0cnku",
          "cHJvdG8ucmVzb3VyY2UudjEuUmVzb3VyY2USQwoNc2NvcGVfbWV0cmljcxgC",
          "IAMoCzIsLm9wZW50ZWxlbWV0cnkucHJvdG8ubWV0cmljcy52MS5TY29wZU1l",
          "dHJpY3MSEgoKc2NoZW1hX3VybBgDIAEoCUoGCOgHEOkHIp8BCgxTY29wZU1l",
          "dHJpY3MSQgoFc2NvcGUYASABKAsyMy5vcGVudGVsZW1ldHJ5LnByb3RvLmNv",
          "bW1vbi52MS5JbnN0cnVtZW50YXRpb25TY29wZRI3CgdtZXRyaWNzGAIgAygL",
          "MiYub3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLk1ldHJpYxISCgpz",
          "Y2hlbWFfdXJsGAMgASgJIs0DCgZNZXRyaWMSDAoEbmFtZRgBIAEoCRITCgtk",
          "ZXNjcmlwdGlvbhgCIAEoCRIMCgR1bml0GAMgASgJEjYKBWdhdWdlGAUgASgL",
          "MiUub3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLkdhdWdlSAASMgoD",
          "c3VtGAcgASgLMiMub3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLlN1",
          "bUgAEj4KCWhpc3RvZ3JhbRgJIAEoCzIpLm9wZW50ZWxlbWV0cnkucHJvdG8u",
          "bWV0cmljcy52MS5IaXN0b2dyYW1IABJVChVleHBvbmVudGlhbF9oaXN0b2dy",
          "YW0YCiABKAsyNC5vcGVudGVsZW1ldHJ5LnByb3RvLm1ldHJpY3MudjEuRXhw",
          "b25lbnRpYWxIaXN0b2dyYW1IABI6CgdzdW1tYXJ5GAsgASgLMicub3BlbnRl",
          "bGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLlN1bW1hcnlIABI5CghtZXRhZGF0",
          "YRgMIAMoCzInLm9wZW50ZWxlbWV0cnkucHJvdG8uY29tbW9uLnYxLktleVZh",
          "bHVlQgYKBGRhdGFKBAgEEAVKBAgGEAdKBAgIEAkiTQoFR2F1Z2USRAoLZGF0",
          "YV9wb2ludHMYASADKAsyLy5vcGVudGVsZW1ldHJ5LnByb3RvLm1ldHJpY3Mu",
          "djEuTnVtYmVyRGF0YVBvaW50IroBCgNTdW0SRAoLZGF0YV9wb2ludHMYASAD",
          "KAsyLy5vcGVudGVsZW1ldHJ5LnByb3RvLm1ldHJpY3MudjEuTnVtYmVyRGF0",
          "YVBvaW50ElcKF2FnZ3JlZ2F0aW9uX3RlbXBvcmFsaXR5GAIgASgOMjYub3Bl",
          "bnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLkFnZ3JlZ2F0aW9uVGVtcG9y",
          "YWxpdHkSFAoMaXNfbW9ub3RvbmljGAMgASgIIq0BCglIaXN0b2dyYW0SRwoL",
          "ZGF0YV9wb2ludHMYASADKAsyMi5vcGVudGVsZW1ldHJ5LnByb3RvLm1ldHJp",
          "Y3MudjEuSGlzdG9ncmFtRGF0YVBvaW50ElcKF2FnZ3JlZ2F0aW9uX3RlbXBv",
          "cmFsaXR5GAIgASgOMjYub3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYx",
          "LkFnZ3JlZ2F0aW9uVGVtcG9yYWxpdHkiwwEKFEV4cG9uZW50aWFsSGlzdG9n",
          "cmFtElIKC2RhdGFfcG9pbnRzGAEgAygLMj0ub3BlbnRlbGVtZXRyeS5wcm90",
          "by5tZXRyaWNzLnYxLkV4cG9uZW50aWFsSGlzdG9ncmFtRGF0YVBvaW50ElcK",
          "F2FnZ3JlZ2F0aW9uX3RlbXBvcmFsaXR5GAIgASgOMjYub3BlbnRlbGVtZXRy",
          "eS5wcm90by5tZXRyaWNzLnYxLkFnZ3JlZ2F0aW9uVGVtcG9yYWxpdHkiUAoH",
          "U3VtbWFyeRJFCgtkYXRhX3BvaW50cxgBIAMoCzIwLm9wZW50ZWxlbWV0cnku",
          "cHJvdG8ubWV0cmljcy52MS5TdW1tYXJ5RGF0YVBvaW50IoYCCg9OdW1iZXJE",
          "YXRhUG9pbnQSOwoKYXR0cmlidXRlcxgHIAMoCzInLm9wZW50ZWxlbWV0cnku",
          "cHJvdG8uY29tbW9uLnYxLktleVZhbHVlEhwKFHN0YXJ0X3RpbWVfdW5peF9u",
          "YW5vGAIgASgGEhYKDnRpbWVfdW5peF9uYW5vGAMgASgGEhMKCWFzX2RvdWJs",
          "ZRgEIAEoAUgAEhAKBmFzX2ludBgGIAEoEEgAEjsKCWV4ZW1wbGFycxgFIAMo",
          "CzIoLm9wZW50ZWxlbWV0cnkucHJvdG8ubWV0cmljcy52MS5FeGVtcGxhchIN",
          "CgVmbGFncxgIIAEoDUIHCgV2YWx1ZUoECAEQAiLmAgoSSGlzdG9ncmFtRGF0",
          "YVBvaW50EjsKCmF0dHJpYnV0ZXMYCSADKAsyJy5vcGVudGVsZW1ldHJ5LnBy",
          "b3RvLmNvbW1vbi52MS5LZXlWYWx1ZRIcChRzdGFydF90aW1lX3VuaXhfbmFu",
          "bxgCIAEoBhIWCg50aW1lX3VuaXhfbmFubxgDIAEoBhINCgVjb3VudBgEIAEo",
          "BhIQCgNzdW0YBSABKAFIAIgBARIVCg1idWNrZXRfY291bnRzGAYgAygGEhcK",
          "D2V4cGxpY2l0X2JvdW5kcxgHIAMoARI7CglleGVtcGxhcnMYCCADKAsyKC5v",
          "cGVudGVsZW1ldHJ5LnByb3RvLm1ldHJpY3MudjEuRXhlbXBsYXISDQoFZmxh",
          "Z3MYCiABKA0SEAoDbWluGAsgASgBSAGIAQESEAoDbWF4GAwgASgBSAKIAQFC",
          "BgoEX3N1bUIGCgRfbWluQgYKBF9tYXhKBAgBEAIi2gQKHUV4cG9uZW50aWFs",
          "SGlzdG9ncmFtRGF0YVBvaW50EjsKCmF0dHJpYnV0ZXMYASADKAsyJy5vcGVu",
          "dGVsZW1ldHJ5LnByb3RvLmNvbW1vbi52MS5LZXlWYWx1ZRIcChRzdGFydF90",
          "aW1lX3VuaXhfbmFubxgCIAEoBhIWCg50aW1lX3VuaXhfbmFubxgDIAEoBhIN",
          "CgVjb3VudBgEIAEoBhIQCgNzdW0YBSABKAFIAIgBARINCgVzY2FsZRgGIAEo",
          "ERISCgp6ZXJvX2NvdW50GAcgASgGElcKCHBvc2l0aXZlGAggASgLMkUub3Bl",
          "bnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxLkV4cG9uZW50aWFsSGlzdG9n",
          "cmFtRGF0YVBvaW50LkJ1Y2tldHMSVwoIbmVnYXRpdmUYCSABKAsyRS5vcGVu",
          "dGVsZW1ldHJ5LnByb3RvLm1ldHJpY3MudjEuRXhwb25lbnRpYWxIaXN0b2dy",
          "YW1EYXRhUG9pbnQuQnVja2V0cxINCgVmbGFncxgKIAEoDRI7CglleGVtcGxh",
          "cnMYCyADKAsyKC5vcGVudGVsZW1ldHJ5LnByb3RvLm1ldHJpY3MudjEuRXhl",
          "bXBsYXISEAoDbWluGAwgASgBSAGIAQESEAoDbWF4GA0gASgBSAKIAQESFgoO",
          "emVyb190aHJlc2hvbGQYDiABKAEaMAoHQnVja2V0cxIOCgZvZmZzZXQYASAB",
          "KBESFQoNYnVja2V0X2NvdW50cxgCIAMoBEIGCgRfc3VtQgYKBF9taW5CBgoE",
          "X21heCLFAgoQU3VtbWFyeURhdGFQb2ludBI7CgphdHRyaWJ1dGVzGAcgAygL",
          "Micub3BlbnRlbGVtZXRyeS5wcm90by5jb21tb24udjEuS2V5VmFsdWUSHAoU",
          "c3RhcnRfdGltZV91bml4X25hbm8YAiABKAYSFgoOdGltZV91bml4X25hbm8Y",
          "AyABKAYSDQoFY291bnQYBCABKAYSCwoDc3VtGAUgASgBElkKD3F1YW50aWxl",
          "X3ZhbHVlcxgGIAMoCzJALm9wZW50ZWxlbWV0cnkucHJvdG8ubWV0cmljcy52",
          "MS5TdW1tYXJ5RGF0YVBvaW50LlZhbHVlQXRRdWFudGlsZRINCgVmbGFncxgI",
          "IAEoDRoyCg9WYWx1ZUF0UXVhbnRpbGUSEAoIcXVhbnRpbGUYASABKAESDQoF",
          "dmFsdWUYAiABKAFKBAgBEAIiwQEKCEV4ZW1wbGFyEkQKE2ZpbHRlcmVkX2F0",
          "dHJpYnV0ZXMYByADKAsyJy5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbW1vbi52",
          "MS5LZXlWYWx1ZRIWCg50aW1lX3VuaXhfbmFubxgCIAEoBhITCglhc19kb3Vi",
          "bGUYAyABKAFIABIQCgZhc19pbnQYBiABKBBIABIPCgdzcGFuX2lkGAQgASgM",
          "EhAKCHRyYWNlX2lkGAUgASgMQgcKBXZhbHVlSgQIARACKowBChZBZ2dyZWdh",
          "dGlvblRlbXBvcmFsaXR5EicKI0FHR1JFR0FUSU9OX1RFTVBPUkFMSVRZX1VO",
          "U1BFQ0lGSUVEEAASIQodQUdHUkVHQVRJT05fVEVNUE9SQUxJVFlfREVMVEEQ",
          "ARImCiJBR0dSRUdBVElPTl9URU1QT1JBTElUWV9DVU1VTEFUSVZFEAIqXgoO",
          "RGF0YVBvaW50RmxhZ3MSHwobREFUQV9QT0lOVF9GTEFHU19ET19OT1RfVVNF",
          "EAASKwonREFUQV9QT0lOVF9GTEFHU19OT19SRUNPUkRFRF9WQUxVRV9NQVNL",
          "EAFCfwohaW8ub3BlbnRlbGVtZXRyeS5wcm90by5tZXRyaWNzLnYxQgxNZXRy",
          "aWNzUHJvdG9QAVopZ28ub3BlbnRlbGVtZXRyeS5pby9wcm90by9vdGxwL21l",
          "dHJpY3MvdjGqAh5PcGVuVGVsZW1ldHJ5LlByb3RvLk1ldHJpY3MuVjFiBnBy",
          "b3RvMw=="));
    // Reading CommonReflection.Descriptor and ResourceReflection.Descriptor here runs their static
    // initializers first, so their types exist before these bytes are linked against them. In the
    // type table, the top-level enums are AggregationTemporality and DataPointFlags, followed by
    // one entry per message. Each message entry gives its CLR type, its parser and its property
    // names, which are matched to descriptor fields by position. The fourth argument names oneofs,
    // such as Data on Metric and Value on NumberDataPoint and Exemplar. The last argument lists
    // nested messages, Buckets under ExponentialHistogramDataPoint and ValueAtQuantile under
    // SummaryDataPoint.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::OpenTelemetry.Proto.Common.V1.CommonReflection.Descriptor, global::OpenTelemetry.Proto.Resource.V1.ResourceReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(new[] { typeof(global::OpenTelemetry.Proto.Metrics.V1.AggregationTemporality), typeof(global::OpenTelemetry.Proto.Metrics.V1.DataPointFlags), }, null, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.MetricsData), global::OpenTelemetry.Proto.Metrics.V1.MetricsData.Parser, new[] { "ResourceMetrics" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.ResourceMetrics), global::OpenTelemetry.Proto.Metrics.V1.ResourceMetrics.Parser, new[] { "Resource", "ScopeMetrics", "SchemaUrl" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.ScopeMetrics), global::OpenTelemetry.Proto.Metrics.V1.ScopeMetrics.Parser, new[] { "Scope", "Metrics", "SchemaUrl" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Metric), global::OpenTelemetry.Proto.Metrics.V1.Metric.Parser, new[] { "Name", "Description", "Unit", "Gauge", "Sum", "Histogram", "ExponentialHistogram", "Summary", "Metadata" }, new[] { "Data" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Gauge), global::OpenTelemetry.Proto.Metrics.V1.Gauge.Parser, new[] { "DataPoints" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Sum), global::OpenTelemetry.Proto.Metrics.V1.Sum.Parser, new[] { "DataPoints", "AggregationTemporality", "IsMonotonic" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Histogram), global::OpenTelemetry.Proto.Metrics.V1.Histogram.Parser, new[] { "DataPoints", "AggregationTemporality" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogram), global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogram.Parser, new[] { "DataPoints", "AggregationTemporality" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Summary), global::OpenTelemetry.Proto.Metrics.V1.Summary.Parser, new[] { "DataPoints" }, null, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.NumberDataPoint), global::OpenTelemetry.Proto.Metrics.V1.NumberDataPoint.Parser, new[] { "Attributes", "StartTimeUnixNano", "TimeUnixNano", "AsDouble", "AsInt", "Exemplars", "Flags" }, new[] { "Value" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.HistogramDataPoint), global::OpenTelemetry.Proto.Metrics.V1.HistogramDataPoint.Parser, new[] { "Attributes", "StartTimeUnixNano", "TimeUnixNano", "Count", "Sum", "BucketCounts", "ExplicitBounds", "Exemplars", "Flags", "Min", "Max" }, new[] { "Sum", "Min", "Max" }, null, null, null),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogramDataPoint), global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogramDataPoint.Parser, new[] { "Attributes", "StartTimeUnixNano", "TimeUnixNano", "Count", "Sum", "Scale", "ZeroCount", "Positive", "Negative", "Flags", "Exemplars", "Min", "Max", "ZeroThreshold" }, new[] { "Sum", "Min", "Max" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogramDataPoint.Types.Buckets), global::OpenTelemetry.Proto.Metrics.V1.ExponentialHistogramDataPoint.Types.Buckets.Parser, new[] { "Offset", "BucketCounts" }, null, null, null, null) }),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.SummaryDataPoint), global::OpenTelemetry.Proto.Metrics.V1.SummaryDataPoint.Parser, new[] { "Attributes", "StartTimeUnixNano", "TimeUnixNano", "Count", "Sum", "QuantileValues", "Flags" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.SummaryDataPoint.Types.ValueAtQuantile), global::OpenTelemetry.Proto.Metrics.V1.SummaryDataPoint.Types.ValueAtQuantile.Parser, new[] { "Quantile", "Value" }, null, null, null, null) }),
          new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Metrics.V1.Exemplar), global::OpenTelemetry.Proto.Metrics.V1.Exemplar.Parser, new[] { "FilteredAttributes", "TimeUnixNano", "AsDouble", "AsInt", "SpanId", "TraceId" }, new[] { "Value" }, null, null, null)
        }));
  }
  #endregion
}
#endregion
}
#endregion Designer generated code
