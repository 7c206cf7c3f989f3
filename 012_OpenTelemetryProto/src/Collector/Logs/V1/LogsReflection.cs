/*
 * Builds the protobuf file descriptor for the collector logs messages once, in the static
 * constructor, and exposes it through a read-only property. The constructor turns a base64 literal
 * into bytes and passes them to FileDescriptor.FromGeneratedCode, together with the logs
 * descriptor it depends on and a table linking three message classes to their parsers and property
 * names. C# runs the static constructor before any static member is used, so Descriptor is never
 * read before it is set.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace OpenTelemetry.Proto.Collector.Logs.V1 {

  /// <summary>Holder for reflection information generated from opentelemetry/proto/collector/logs/v1/logs.proto</summary>
  public static partial class LogsReflection {

    #region Descriptor
    /// <summary>
    /// Assigned only by the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    static LogsReflection() {
      // FromBase64String throws FormatException if the literal is not valid base64, which would
      // make the type initializer fail.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjBvcGVudGVsZW1ldHJ5L3Byb3RvL2NvbGxlY3Rvci9sb2dzL3YxL2xvZ3Mu",
            "cHJvdG8SJW9wZW50ZWxlbWV0cnkucHJvdG8uY29sbGVjdG9yLmxvZ3MudjEa",
            "Jm9wZW50ZWxlbWV0cnkvcHJvdG8vbG9ncy92MS9sb2dzLnByb3RvIlwKGEV4",
            "cG9ydExvZ3NTZXJ2aWNlUmVxdWVzdBJACg1yZXNvdXJjZV9sb2dzGAEgAygL",
            "Mikub3BlbnRlbGVtZXRyeS5wcm90by5sb2dzLnYxLlJlc291cmNlTG9ncyJ1",
            "ChlFeHBvcnRMb2dzU2VydmljZVJlc3BvbnNlElgKD3BhcnRpYWxfc3VjY2Vz",
            "cxgBIAEoCzI/Lm9wZW50ZWxlbWV0cnkucHJvdG8uY29sbGVjdG9yLmxvZ3Mu",
            "djEuRXhwb3J0TG9nc1BhcnRpYWxTdWNjZXNzIk8KGEV4cG9ydExvZ3NQYXJ0",
            "aWFsU3VjY2VzcxIcChRyZWplY3RlZF9sb2dfcmVjb3JkcxgBIAEoAxIVCg1l",
            "cnJvcl9tZXNzYWdlGAIgASgJMp0BCgtMb2dzU2VydmljZRKNAQoGRXhwb3J0",
            "Ej8ub3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0b3IubG9ncy52MS5FeHBv",
            "cnRMb2dzU2VydmljZVJlcXVlc3QaQC5vcGVudGVsZW1ldHJ5LnByb3RvLmNv",
            "bGxlY3Rvci5sb2dzLnYxLkV4cG9ydExvZ3NTZXJ2aWNlUmVzcG9uc2UiAEKY",
            "AQooaW8ub3BlbnRlbGVtZXRyeS5wcm90by5jb2xsZWN0b3IubG9ncy52MUIQ",
            "TG9nc1NlcnZpY2VQcm90b1ABWjBnby5vcGVudGVsZW1ldHJ5LmlvL3Byb3Rv",
            "L290bHAvY29sbGVjdG9yL2xvZ3MvdjGqAiVPcGVuVGVsZW1ldHJ5LlByb3Rv",
            "LkNvbGxlY3Rvci5Mb2dzLlYxYgZwcm90bzM="));
      // Reading the dependency's Descriptor first forces that class to initialize. The outer info
      // has no file-level enums or extensions. Each inner entry gives a message's class, parser
      // and property names, with no oneofs, nested enums, extensions or nested types.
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
