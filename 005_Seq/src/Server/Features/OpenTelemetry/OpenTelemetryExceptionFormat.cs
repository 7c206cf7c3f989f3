/*
 * Builds one exception text from OpenTelemetry's separate type, message and stack-trace values.
 * ToExceptionString joins whichever of the three are present. TryConvertException pulls them out
 * of a span event named "exception" and hands them to ToExceptionString, and it succeeds only when
 * at least one of the three values was found.
 */
using System.Diagnostics.CodeAnalysis;
using OpenTelemetry.Proto.Trace.V1;

namespace Seq.Server.Features.OpenTelemetry;

static class OpenTelemetryExceptionFormat
{
    /// <summary>
    /// All three null gives null. With all three, for example type "System.Exception", message
    /// "boom" and stack "at Foo()", the result is "System.Exception: boom\nat Foo()". With only a
    /// message and a stack, the message line simply comes before the stack trace.
    /// </summary>
    public static string? ToExceptionString(string? exceptionMessage, string? exceptionType, string? exceptionStackTrace)
    {
        if (exceptionMessage is not null &&
            exceptionType is not null &&
            exceptionStackTrace is not null)
        {
            // Sometimes the message and type are duplicated in the
            // stacktrace (does not seem to be the case if `Exception.Message`
            // is `null`, which it won't be usually).
            if (exceptionStackTrace.Contains(exceptionMessage) &&
                exceptionStackTrace.Contains(exceptionType))
                return exceptionStackTrace;
            else
                return $"{exceptionType}: {exceptionMessage}\n{exceptionStackTrace}";
        }
        else if (exceptionMessage is not null && exceptionStackTrace is not null)
            return $"{exceptionMessage}\n{exceptionStackTrace}";
        else if (exceptionMessage is not null && exceptionType is not null)
            return $"{exceptionType}: {exceptionMessage}";
        else if (exceptionType is not null && exceptionStackTrace is not null)
            return $"{exceptionType}\n{exceptionStackTrace}";
        else
            return exceptionMessage ?? exceptionType ?? exceptionStackTrace;
    }

    public static bool TryConvertException(
        Span.Types.Event evt,
        [NotNullWhen(true)] out string? exceptionString)
    {
        // Events with any other name are not exceptions, so the output stays null.
        if (evt.Name != "exception")
        {
            exceptionString = null;
            return false;
        }

        string? type = null;
        string? message = null;
        string? stackTrace = null;

        // If a key repeats, the later attribute wins, though a null value does not clear one that
        // was already set. All other attribute keys are ignored.
        foreach (var attr in evt.Attributes)
        {
            var value = OpenTelemetryConvert.AnyToSeqSafeObject(attr.Value);
            switch (attr.Key)
            {
                case "exception.type":
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s1)
                        type = s1;
                    break;
                case "exception.message":
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s2)
                        message = s2;
                    break;
                case "exception.stacktrace":
                    if (OpenTelemetryMappingHelpers.CoerceToString(value) is { } s3)
                        stackTrace = s3;
                    break;
            }
        }

        exceptionString = ToExceptionString(message, type, stackTrace);
        return exceptionString is not null;
    }
}
