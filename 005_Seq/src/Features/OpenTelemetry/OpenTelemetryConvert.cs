using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Google.Protobuf;
using OpenTelemetry.Proto.Common.V1;
using OpenTelemetry.Proto.Logs.V1;
using OpenTelemetry.Proto.Trace.V1;
using Seq.Engine;
using Seq.Engine.Time;
using Seq.Util.Collections;

// ReSharper disable StringLiteralTypo

namespace Seq.Features.OpenTelemetry;

/// <summary>
/// Converts OpenTelemetry protobuf values, timestamps, ids, severities and span kinds into the
/// shapes the event store accepts.
/// </summary>
static class OpenTelemetryConvert
{
    static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    internal const int MaxObjectConversionDepth = 100;

    public static object? AnyToSeqSafeObject(AnyValue? value)
    {
        return AnyToSeqSafeObjectRecursive(value, 0);
    }

    static object? AnyToSeqSafeObjectRecursive(AnyValue? value, int depth)
    {
        // Depth starts at 0 and grows by one per nested array or key-value list, so the hundredth
        // level of nesting throws instead of recursing further.
        if (depth == MaxObjectConversionDepth)
            throw new SeqUserException("Maximum Protocol Buffer value transcoding depth exceeded.");
        
        // A null value and an unset oneof both yield null; an unrecognised case throws rather than
        // silently dropping data.
        return value?.ValueCase switch
        {
            null => null,
            AnyValue.ValueOneofCase.None => null,
            AnyValue.ValueOneofCase.StringValue => value.StringValue,
            AnyValue.ValueOneofCase.BoolValue => value.BoolValue,
            AnyValue.ValueOneofCase.IntValue => (decimal)value.IntValue,
            AnyValue.ValueOneofCase.DoubleValue => value.DoubleValue.ToSeqSafeDecimal(), // Support the special doubles
            AnyValue.ValueOneofCase.ArrayValue => value.ArrayValue.Values
                .Select(v => AnyToSeqSafeObjectRecursive(v, depth + 1))
                .ToArray(),
            AnyValue.ValueOneofCase.KvlistValue => value.KvlistValue.Values
                .ToDictionaryDistinct(
                    kv => kv.Key,
                    kv => AnyToSeqSafeObjectRecursive(kv.Value, depth + 1)),
            AnyValue.ValueOneofCase.BytesValue => value.BytesValue.ToBase64(),
            _ => throw new SeqUserException($"Value case {value.ValueCase} is unknown.")
        };
    }

    /// <summary>
    /// Returns a decimal when the double fits, otherwise a string, so callers must accept either
    /// type.
    /// </summary>
    internal static object? ToSeqSafeDecimal(this double d)
    {
        // spell-checker: disable - special strings
        // Sigh - all about JSON not being ECMAScript-lexical
        if (double.IsNaN(d))
            return "NaN";

        // Both infinities map to the same string, so the sign of an infinite value is lost.
        if (double.IsInfinity(d))
            return "Infinity";

        // spell-checker: enable
        if (d >= (double)decimal.MaxValue || d <= (double)decimal.MinValue)
        {
            // Pass these on round-tripping, but will likely appear as strings in the UI
            return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
            
        // Reached only for finite values strictly inside the decimal range, so the cast cannot
        // overflow.
        return (decimal)d;
    }

    /// <summary>
    /// Convert a Protocol Buffers Timestamp struct into a <see cref="DateTime"/> value.
    /// </summary>
    /// <param name="unixNano">The UNIX timestamp in nanoseconds to convert.</param>
    /// <returns>An instance of <see cref="DateTime"/> with <see cref="DateTimeKind.Utc"/>.</returns>
    public static DateTime UnixNanoToDateTime(ulong unixNano)
    {
        // One tick is 100 ns, so sub-tick precision is truncated: 1,000,000,150 ns becomes
        // 10,000,001 ticks, 1.0000001 s after the epoch.
        return Epoch.AddTicks((long)(unixNano / 100));
    }

    /// <summary>
    /// Convert a <see cref="DateTime"/> value into a Protocol Buffers Timestamp struct.
    /// </summary>
    /// <param name="dateTime">The <see cref="DateTime"/> value to convert.</param>
    /// <returns>An instance of the STruct representing the converted value.</returns>
    public static ulong DateTimeToUnixNano(this DateTime dateTime)
    {
        // The result is unsigned, so times before the epoch cannot be represented and are rejected
        // rather than wrapping.
        if (dateTime < Epoch)
            throw new ArgumentOutOfRangeException(nameof(dateTime));
        
        // Inverse of UnixNanoToDateTime: 10,000,001 ticks gives 1,000,000,100 ns.
        return (ulong)((dateTime - Epoch).Ticks * 100);
    }

    /// <summary>
    /// Convert a Protocol Buffers ByteString struct containing only non-zero bytes into a hexadecimal string.
    /// </summary>
    /// <param name="byteString">The bytes to convert.</param>
    /// <param name="requiredByteLength">The known required length in bytes.</param>
    /// <returns>A hexadecimal string containing the bytes, or null if they represent the W3C valid "empty" string.</returns>
    public static string? NonZeroBytesToHexString(ByteString byteString, int requiredByteLength)
    {
        // A missing or wrongly sized id is treated the same as an absent id rather than being
        // padded or truncated.
        if (byteString == null || byteString.Length != requiredByteLength)
            return null;

        var sb = new System.Text.StringBuilder(requiredByteLength * 2);
        bool allBytesWereZero = true;
        
        foreach (byte b in byteString)
        {
            // Every byte is still appended; the all-zero check decides only at the end whether the
            // built string is discarded.
            allBytesWereZero &= b == 0;
            
            sb.Append(b.ToString("x2"));
        }

        // An all-zero id means "no id", so null is returned; 16 bytes otherwise give 32 lowercase
        // hex digits.
        return allBytesWereZero ? null : sb.ToString();
    }

    /// <summary>
    /// Convert a pair of UNIX nanosecond timestamps into a <see cref="DateTime"/> value.
    /// </summary>
    /// <remarks>
    /// The first timestamp is preferred; the second is used when the first is empty.
    /// </remarks>
    /// <param name="timeUnixNano">The first UNIX timestamp in nanoseconds to convert.</param>
    /// <param name="observedTimeUnixNano">The second UNIX timestamp in nanoseconds to convert.</param>
    /// <param name="clock">The clock service to access the current time if the timestamps are empty.</param>
    /// <returns>An instance of <see cref="DateTime"/> with <see cref="DateTimeKind.Utc"/>.</returns>
    public static DateTime TimestampPairToDateTime(ulong timeUnixNano, ulong observedTimeUnixNano, IClock clock)
    {
        // Zero means "not set" in this protocol, so each timestamp is tried in turn and the clock
        // is the final fallback.
        return timeUnixNano != 0
            ? UnixNanoToDateTime(timeUnixNano)
            : observedTimeUnixNano != 0
                ? UnixNanoToDateTime(observedTimeUnixNano)
                : clock.UtcNow;
    }

    /// <summary>
    /// Convert a Protocol Buffers <see cref="SeverityNumber"/> instance to a Seq log level name.
    /// </summary>
    /// <param name="severityNumber">The Protocol Buffers value to convert.</param>
    /// <returns>
    /// A string such as <c>INFO</c> if the <see cref="SeverityNumber"/> value is defined, or null
    /// if the value is unknown (this is explicitly supported in the spec).
    /// </returns>
    public static string? SeverityNumberToLevelName(SeverityNumber severityNumber)
    {
        // Map to Serilog levels, some Seq tooling relies on this conventional set
        return severityNumber switch
        {
            SeverityNumber.Unspecified => null,
            SeverityNumber.Trace or SeverityNumber.Trace2 or SeverityNumber.Trace3 or SeverityNumber.Trace4 => "TRACE",
            SeverityNumber.Debug or SeverityNumber.Debug2 or SeverityNumber.Debug3 or SeverityNumber.Debug4 => "DEBUG",
            SeverityNumber.Info or SeverityNumber.Info2 or SeverityNumber.Info3 or SeverityNumber.Info4 => "INFO",
            SeverityNumber.Warn or SeverityNumber.Warn2 or SeverityNumber.Warn3 or SeverityNumber.Warn4 => "WARN",
            SeverityNumber.Error or SeverityNumber.Error2 or SeverityNumber.Error3 or SeverityNumber.Error4 => "ERROR",
            SeverityNumber.Fatal or SeverityNumber.Fatal2 or SeverityNumber.Fatal3 or SeverityNumber.Fatal4 => "FATAL",
            _ => null
        };
    }

    /// <summary>
    /// Convert a Protocol Buffers <see cref="Span.Types.SpanKind"/> instance to a .NET/Seq-style string.
    /// </summary>
    public static string SpanKindToString(Span.Types.SpanKind spanKind)
    {
        // Unspecified or unknown kinds are treated as internal.
        return spanKind switch
        {
            Span.Types.SpanKind.Server => "Server",
            Span.Types.SpanKind.Client => "Client",
            Span.Types.SpanKind.Producer => "Producer",
            Span.Types.SpanKind.Consumer => "Consumer",
            _ => "Internal"
        };
    }
}
