// Stand-in for the Superpower package, written from its callers in this repository.
using System.Text.RegularExpressions;
using Superpower.Display;
using Superpower.Model;

namespace Superpower.Parsers;

/// <summary>
/// Parsers that return the span of text they matched.
/// </summary>
public static class Span
{
    /// <summary>
    /// Matches <paramref name="text"/>; a mismatch after its first character fails there, having
    /// consumed the characters before it.
    /// </summary>
    public static TextParser<TextSpan> EqualTo(string text) => EqualTo(text, c => c);

    public static TextParser<TextSpan> EqualToIgnoreCase(string text) => EqualTo(text, char.ToUpperInvariant);

    static TextParser<TextSpan> EqualTo(string text, Func<char, char> fold) => input =>
    {
        var remainder = input;
        foreach (var expected in text)
        {
            var next = remainder.ConsumeChar();
            if (!next.HasValue || fold(next.Value) != fold(expected))
                return Result.Empty<TextSpan>(remainder, [Presentation.Literal(text)]);
            remainder = next.Remainder;
        }

        return Result.Value(input.Until(remainder), input, remainder);
    };

    /// <summary>
    /// The characters, possibly none, up to the first one that matches <paramref name="predicate"/>.
    /// </summary>
    public static TextParser<TextSpan> WithoutAny(Func<char, bool> predicate) => While(c => !predicate(c), 0, null);

    public static TextParser<TextSpan> WhiteSpace { get; } = While(char.IsWhiteSpace, 1, "whitespace");

    public static TextParser<TextSpan> NonWhiteSpace { get; } = While(c => !char.IsWhiteSpace(c), 1, "non-whitespace character");

    internal static TextParser<TextSpan> While(Func<char, bool> predicate, int minimum, string? name) => input =>
    {
        var remainder = input;
        var count = 0;
        for (var next = input.ConsumeChar(); next.HasValue && predicate(next.Value); next = next.Remainder.ConsumeChar(), ++count)
            remainder = next.Remainder;

        return count >= minimum ? Result.Value(input.Until(remainder), input, remainder) : Result.Empty<TextSpan>(remainder, [name!]);
    };

    /// <summary>
    /// The span of text that <paramref name="parser"/> consumed.
    /// </summary>
    public static TextParser<TextSpan> MatchedBy<T>(TextParser<T> parser) => input =>
    {
        var result = parser(input);
        return result.HasValue ? Result.Value(input.Until(result.Remainder), input, result.Remainder) : Result.CastEmpty<T, TextSpan>(result);
    };

    /// <summary>
    /// The text that <paramref name="pattern"/> matches at the start of the input.
    /// </summary>
    public static TextParser<TextSpan> Regex(string pattern)
    {
        var regex = new Regex(@"\G(?:" + pattern + ")", RegexOptions.CultureInvariant);
        return input =>
        {
            var match = input.Source == null ? System.Text.RegularExpressions.Match.Empty : regex.Match(input.Source, input.Position.Absolute, input.Length);
            if (!match.Success)
                return Result.Empty<TextSpan>(input, ["text matching " + Presentation.Literal(pattern)]);

            var remainder = input;
            for (var i = 0; i < match.Length; ++i)
                remainder = remainder.ConsumeChar().Remainder;
            return Result.Value(input.Until(remainder), input, remainder);
        };
    }
}
