using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Features.Scim.Filters;

static class ScimFilterTextParsers
{
    /// <summary>
    /// Control characters below space, a bare quote and a backslash must be escaped, as the JSON
    /// string rules require.
    /// </summary>
    static readonly TextParser<char> Unescaped =
        Character.Matching(ch => ch >= ' ' && ch != '"' && ch != '\\', "unescaped character");

    // JSON \u escape - `\uXXXX`. A surrogate code unit is produced verbatim.
    static readonly TextParser<char> UnicodeEscape =
        Span.MatchedBy(Character.HexDigit.Repeat(4)).Apply(Numerics.HexDigitsUInt32).Select(codeUnit => (char)codeUnit);

    // JSON `\` escape. An unknown escape sequence, or a trailing `\` at the end of
    // input, is a parse failure.
    static readonly TextParser<char> Escape =
        Character.EqualTo('\\').IgnoreThen(
            Character.EqualTo('"').Or(Character.EqualTo('\\')).Or(Character.EqualTo('/'))
                .Or(Character.EqualTo('b').Value('\b'))
                .Or(Character.EqualTo('f').Value('\f'))
                .Or(Character.EqualTo('n').Value('\n'))
                .Or(Character.EqualTo('r').Value('\r'))
                .Or(Character.EqualTo('t').Value('\t'))
                .Or(Character.EqualTo('u').IgnoreThen(UnicodeEscape))
                .Named("escape sequence"));

    /* These parsers operate on raw strings and decode escaped sequences per https://tools.ietf.org/html/rfc7159#section-7. */
    public static readonly TextParser<string> String = Character.EqualTo('"')
        .SelectMany(open => Unescaped.Or(Escape).Many(), (open, chars) => (open, chars))
        .SelectMany(a => Character.EqualTo('"'),
            (a, close) => new string(a.chars));

    /// <summary>
    /// This follows the JSON number shape: an optional minus, no leading zeros, an optional
    /// fraction with at least one digit, and an optional exponent.
    /// </summary>
    public static readonly TextParser<TextSpan> Number = Span.Regex(@"-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?");
}
