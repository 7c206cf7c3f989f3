/*
 * Configures and drives native diagnostics: Initialize passes OTLP exporter settings, Flush passes
 * a wait time, and SetTraceParent sets or clears a trace parent on the native side. Each string is
 * encoded to UTF-8 and pinned through Fixable, so empty values still reach the native call with a
 * valid pointer and zero length.
 */
using System.Text;
using Flare.Ffi;
using Flare.Util;
using Result = Flare.Ffi.Result;

namespace Flare;

public static class Diagnostics {
    /// Configures the native diagnostics.
    ///
    /// @param otlpEndpoint
    ///   `OTEL_EXPORTER_OTLP_TRACES_ENDPOINT`
    /// @param otlpProtocol
    ///   `OTEL_EXPORTER_OTLP_TRACES_PROTOCOL`
    /// @param otlpHeaders
    ///   `OTEL_EXPORTER_OTLP_TRACES_HEADERS`
    /// @param otlpResourceAttributes
    ///   `OTEL_RESOURCE_ATTRIBUTES`
    /// @param selfToStderr
    ///   Whether to log own events to the standard error.
    public static unsafe void Initialize(string otlpEndpoint, string otlpProtocol, string otlpHeaders, string otlpResourceAttributes, bool selfToStderr) {
        // Null settings fall back to defaults: the protocol to http/protobuf, the rest to empty
        // strings.
        otlpEndpoint ??= "";
        otlpProtocol ??= "http/protobuf";
        otlpHeaders ??= "";
        otlpResourceAttributes ??= "";

        var otlpEndpointUtf8 = Encoding.UTF8.GetBytes(otlpEndpoint);
        var otlpProtocolUtf8 = Encoding.UTF8.GetBytes(otlpProtocol);
        var otlpHeadersUtf8 = Encoding.UTF8.GetBytes(otlpHeaders);
        var otlpResourceAttributesUtf8 = Encoding.UTF8.GetBytes(otlpResourceAttributes);

        fixed (byte* otlpEndpointPtr = Fixable.Array(otlpEndpointUtf8)) {
            fixed (byte* otlpProtocolPtr = Fixable.Array(otlpProtocolUtf8)) {
                fixed (byte* otlpHeadersPtr = Fixable.Array(otlpHeadersUtf8)) {
                    fixed (byte* otlpResourceAttributesPtr = Fixable.Array(otlpResourceAttributesUtf8)) {
                        // The four buffers stay pinned by the nested fixed blocks until the native
                        // call returns.
                        Bindings.DiagnosticsInit(
                            (IntPtr)otlpEndpointPtr, (nuint)otlpEndpointUtf8.Length,
                            (IntPtr)otlpProtocolPtr, (nuint)otlpProtocolUtf8.Length,
                            (IntPtr)otlpHeadersPtr, (nuint)otlpHeadersUtf8.Length,
                            (IntPtr)otlpResourceAttributesPtr, (nuint)otlpResourceAttributesUtf8.Length,
                            selfToStderr,
                            Result.NonSuccessResultHandling.Throw()
                        );
                    }
                }
            }
        }
    }

    public static void Flush(TimeSpan wait) {
        // The wait is cut to whole seconds, so 1.9 seconds becomes 1 and anything under one second
        // becomes 0.
        Bindings.DiagnosticsFlush((uint) wait.TotalSeconds, Result.NonSuccessResultHandling.Throw());
    }

    public static unsafe void SetTraceParent(string? traceParent) {
        // A null trace parent clears it through a separate native call instead of passing an empty
        // string.
        if (traceParent == null) {
            // Clear
            Bindings.DiagnosticsTraceParentClear(Result.NonSuccessResultHandling.Throw());
            return;
        }

        var traceParentUtf8 = Encoding.UTF8.GetBytes(traceParent);
        fixed (byte* traceParentPtr = Fixable.Array(traceParentUtf8)) {
            Bindings.DiagnosticsTraceParentSet(
                (IntPtr)traceParentPtr, (nuint)traceParentUtf8.Length,
                Result.NonSuccessResultHandling.Throw()
            );
        }
    }
}
