// Stand-in for the Superpower package, written from its callers in this repository.
using System.Reflection;
using Superpower.Model;

namespace Superpower.Display;

/// <summary>
/// The wording of parse errors, e.g. "Syntax error (line 1, column 5): unexpected `x`, expected `)`."
/// </summary>
static class Presentation
{
    public static string Literal(char ch) => $"`{ch}`";

    public static string Literal(string text) => $"`{text}`";

    public static string Unexpected(TextSpan remainder)
    {
        var next = remainder.ConsumeChar();
        return next.HasValue ? "unexpected " + Literal(next.Value) : "unexpected end of input";
    }

    /// <summary>
    /// "unexpected operator `&amp;&amp;`", "unexpected `)`", "unexpected identifier `foo`".
    /// </summary>
    public static string Unexpected<TKind>(Token<TKind> token)
    {
        var attribute = TokenAttributeOf(token.Kind);
        var kind = attribute?.Category ?? (attribute?.Example != null ? null : attribute?.Description ?? KindName(token.Kind));
        return "unexpected " + (kind == null ? "" : kind + " ") + Literal(token.ToStringValue());
    }

    /// <summary>
    /// What a parser that wants a token of this kind expects: its example text, else its
    /// description or category, else the kind's name.
    /// </summary>
    public static string Expected<TKind>(TKind kind)
    {
        var attribute = TokenAttributeOf(kind);
        return attribute?.Example != null ? Literal(attribute.Example) : attribute?.Description ?? attribute?.Category ?? KindName(kind);
    }

    public static string SyntaxError(Position position, string problem, string[]? expectations)
    {
        var message = "Syntax error" + (position.HasValue ? $" ({position})" : "") + ": " + problem;
        if (expectations is { Length: > 0 })
            message += ", expected " + List(expectations);
        return message.EndsWith('.') ? message : message + ".";
    }

    /// <summary>
    /// "a", "a or b", "a, b or c".
    /// </summary>
    static string List(string[] items) =>
        items.Length == 1 ? items[0] : string.Join(", ", items[..^1]) + " or " + items[^1];

    public static string[]? Join(string[]? first, string[]? second) =>
        first == null ? second : second == null ? first : first.Union(second).ToArray();

    static string KindName<TKind>(TKind kind) => kind?.ToString()?.ToLowerInvariant() ?? "token";

    static TokenAttribute? TokenAttributeOf<TKind>(TKind kind) =>
        typeof(TKind).IsEnum ? typeof(TKind).GetField(kind!.ToString()!)?.GetCustomAttribute<TokenAttribute>() : null;
}
