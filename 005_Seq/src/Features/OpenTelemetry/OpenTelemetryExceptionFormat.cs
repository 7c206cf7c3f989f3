using System;
using System.Diagnostics.CodeAnalysis;
using OpenTelemetry.Proto.Trace.V1;

namespace Seq.Features.OpenTelemetry;

static class OpenTelemetryExceptionFormat
{
    /// <summary>
    /// Returns null only when all three parts are null; earlier arms take precedence, so the order
    /// of the switch arms matters.
    /// </summary>
    public static string? ToExceptionString(
        string? exceptionMessage,
        string? exceptionType,
        string? exceptionStackTrace)
    {
        // Render the exception string...
        // Typically the `exception.stacktrace` contains "type: message" either at the start
        // or the end, depending on the OTEL language tooling, so strip this if possible
        // to avoid doubling up stuff.
        return exceptionMessage switch
        {
            not null when exceptionType != null &&
                          exceptionStackTrace != null &&
                          exceptionStackTrace.Contains(exceptionMessage) &&
                          exceptionStackTrace.Contains(exceptionType)
                => exceptionStackTrace,

            not null when exceptionType != null && exceptionStackTrace != null =>
                $"{exceptionType}: {exceptionMessage}\n{exceptionStackTrace}",

            not null when exceptionStackTrace != null => exceptionMessage + "\n" + exceptionStackTrace,
            not null when exceptionType != null => exceptionType + ": " + exceptionMessage,
            null when exceptionType != null && exceptionStackTrace != null =>
                exceptionType + "\n" + exceptionStackTrace,
            _ => exceptionMessage ?? exceptionType ?? exceptionStackTrace
        };
    }

    /// <summary>
    /// Attempt to detect an OpenTelemetry event that aligns with the "exception" mapping in the
    /// specification, and if so reformat as a typical .NET-like exception string.
    /// </summary>
    /// <param name="evt">The OpenTelemetry event.</param>
    /// <param name="exceptionString">If the method succeeds, a .NET-like exception string.</param>
    /// <returns>True if the OpenTelemetry event matched the exception mapping else False.</returns>
    public static bool TryConvertException(
        Span.Types.Event evt,
        [NotNullWhen(true)] out string? exceptionString)
    {
        // https://opentelemetry.io/docs/specs/otel/trace/exceptions/
        if (evt.Name != "exception")
        {
            // Events with any other name are never treated as exceptions, whatever attributes they
            // carry.
            exceptionString = null;
            return false;
        }

        string? exceptionType = null;
        string? exceptionMessage = null;
        string? exceptionStackTrace = null;
        
        // When evaluating attributes, older standards seemed to use "type", "message", "stacktrace".
        // However after looking into it, not enough tooling actually does this - for example
        // the .NET OpenTelemetry ASP.NET Core tooling does not. So only check "exception." ones.
        foreach (var kvp in evt.Attributes)
        {
            // Every attribute value is converted, even those ignored below, so a value nested too
            // deeply throws here regardless of its key.
            var value = OpenTelemetryConvert.AnyToSeqSafeObject(kvp.Value);
            
            switch (kvp.Key)
            {
                case "exception.type":
                    // Only the three "exception." keys are read; if a key repeats, the last
                    // non-null value wins.
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s1)
                        exceptionType = s1;
                    break;
                case "exception.message":
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s2)
                        exceptionMessage = s2;
                    break;
                case "exception.stacktrace":
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s3)
                        exceptionStackTrace = s3;
                    break;
            }
        }

        exceptionString = ToExceptionString(exceptionMessage, exceptionType, exceptionStackTrace);
        // An "exception" event with none of the three attributes still reports failure.
        return exceptionString != null;
    }
}
