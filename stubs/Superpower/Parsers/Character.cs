// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Display;
using Superpower.Model;

namespace Superpower.Parsers;

/// <summary>
/// Parsers that read one character.
/// </summary>
public static class Character
{
    public static TextParser<char> Matching(Func<char, bool> predicate, string name) => Matching(predicate, [name]);

    static TextParser<char> Matching(Func<char, bool> predicate, string[] expectations) => input =>
    {
        var next = input.ConsumeChar();
        return next.HasValue && predicate(next.Value) ? next : Result.Empty<char>(input, expectations);
    };

    public static TextParser<char> EqualTo(char ch) => Matching(c => c == ch, Presentation.Literal(ch));

    public static TextParser<char> In(params char[] chars) =>
        Matching(chars.Contains, chars.Select(Presentation.Literal).ToArray());

    public static TextParser<char> Except(char ch) => Matching(c => c != ch, "any character except " + Presentation.Literal(ch));

    public static TextParser<char> ExceptIn(params char[] chars) =>
        Matching(c => !chars.Contains(c), "any character except " + string.Join(", ", chars.Select(Presentation.Literal)));

    public static TextParser<char> AnyChar { get; } = Matching(_ => true, "any character");

    public static TextParser<char> Digit { get; } = Matching(char.IsDigit, "digit");

    public static TextParser<char> HexDigit { get; } = Matching(char.IsAsciiHexDigit, "hex digit");
}
