/*
 * Builds the protobuf file descriptor for the logs collector service once per process, in the
 * static constructor, and exposes it through Descriptor. It parses embedded descriptor bytes,
 * links them to the logs descriptor they depend on, and binds three generated message classes with
 * their parsers and property names so reflection can reach their fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Collector.Logs.V1 {

  /// <summary>Holder for reflection information generated from the logs service proto file.</summary>
  public static class LogsServiceReflection {

    #region Static variables
    /// <summary>Reflection information for the file.</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime runs the static constructor before this first access, so the value is already
      // built.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned once, in the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Reading LogsReflection.Descriptor below runs that class's static setup first, so the
    /// dependency exists before this descriptor is built.
    /// </summary>
    static LogsServiceReflection() {
      // Serialized descriptor kept as Base64 text; a malformed string would make FromBase64String
      // throw FormatException during type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
        "CjhvcGVudGVsZW1ldHJ5L3Byb3RvL2NvbGxlY3Rvci9sb2dzL3YxL2xvZ3Nf" +
        "c2VydmljZS5wcm90bxIlb3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0b3Iu" +
        "bG9ncy52MRomb3BlbnRlbGVtZXRyeS9wcm90by9sb2dzL3YxL2xvZ3MucHJv" +
        "dG8iXAoYRXhwb3J0TG9nc1NlcnZpY2VSZXF1ZXN0EkAKDXJlc291cmNlX2xv" +
        "Z3MYASADKAsyKS5vcGVudGVsZW1ldHJ5LnByb3RvLmxvZ3MudjEuUmVzb3Vy" +
        "Y2VMb2dzInUKGUV4cG9ydExvZ3NTZXJ2aWNlUmVzcG9uc2USWAoPcGFydGlh" +
        "bF9zdWNjZXNzGAEgASgLMj8ub3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0" +
        "b3IubG9ncy52MS5FeHBvcnRMb2dzUGFydGlhbFN1Y2Nlc3MiTwoYRXhwb3J0" +
        "TG9nc1BhcnRpYWxTdWNjZXNzEhwKFHJlamVjdGVkX2xvZ19yZWNvcmRzGAEg" +
        "ASgDEhUKDWVycm9yX21lc3NhZ2UYAiABKAkynQEKC0xvZ3NTZXJ2aWNlEo0B" +
        "CgZFeHBvcnQSPy5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbGxlY3Rvci5sb2dz" +
        "LnYxLkV4cG9ydExvZ3NTZXJ2aWNlUmVxdWVzdBpALm9wZW50ZWxlbWV0cnku" +
        "cHJvdG8uY29sbGVjdG9yLmxvZ3MudjEuRXhwb3J0TG9nc1NlcnZpY2VSZXNw" +
        "b25zZSIAQpgBCihpby5vcGVudGVsZW1ldHJ5LnByb3RvLmNvbGxlY3Rvci5s" +
        "b2dzLnYxQhBMb2dzU2VydmljZVByb3RvUAFaMGdvLm9wZW50ZWxlbWV0cnku" +
        "aW8vcHJvdG8vb3RscC9jb2xsZWN0b3IvbG9ncy92MaoCJU9wZW5UZWxlbWV0" +
        "cnkuUHJvdG8uQ29sbGVjdG9yLkxvZ3MuVjFiBnByb3RvMw==");
      // Message entries are matched to the descriptor by position, and each property-name list
      // follows field order, so reordering either breaks reflection; the nulls mean no enums,
      // oneofs, extensions or nested types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::OpenTelemetry.Proto.Logs.V1.LogsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceRequest), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceRequest.Parser, new[]{ "ResourceLogs" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceResponse), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsServiceResponse.Parser, new[]{ "PartialSuccess" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsPartialSuccess), global::OpenTelemetry.Proto.Collector.Logs.V1.ExportLogsPartialSuccess.Parser, new[]{ "RejectedLogRecords", "ErrorMessage" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
