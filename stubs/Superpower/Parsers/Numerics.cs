// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower.Parsers;

/// <summary>
/// Parsers for numbers written in text.
/// </summary>
public static class Numerics
{
    /// <summary>
    /// One or more decimal digits.
    /// </summary>
    public static TextParser<TextSpan> Natural { get; } = Span.While(char.IsAsciiDigit, 1, "digit");

    /// <summary>
    /// Decimal digits with an optional leading sign.
    /// </summary>
    public static TextParser<TextSpan> Integer { get; } =
        Span.MatchedBy(Character.In('-', '+').OptionalOrDefault().IgnoreThen(Natural));

    public static TextParser<TextSpan> HexDigits { get; } = Span.While(char.IsAsciiHexDigit, 1, "hex digit");

    /// <summary>
    /// Up to eight hex digits, as an unsigned 32-bit value.
    /// </summary>
    public static TextParser<uint> HexDigitsUInt32 { get; } = input =>
    {
        var digits = HexDigits(input);
        if (!digits.HasValue)
            return Result.CastEmpty<TextSpan, uint>(digits);
        if (digits.Value.Length > 8)
            return Result.Empty<uint>(input, "the hexadecimal number is too large");

        return Result.Value(Convert.ToUInt32(digits.Value.ToStringValue(), 16), input, digits.Remainder);
    };
}
