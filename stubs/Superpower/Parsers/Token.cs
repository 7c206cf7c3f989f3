// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Display;
using Superpower.Model;

namespace Superpower.Parsers;

/// <summary>
/// Parsers that read one token.
/// </summary>
public static class Token
{
    public static TokenListParser<TKind, Token<TKind>> Matching<TKind>(Func<TKind, bool> predicate, string name) =>
        Matching<TKind>(token => predicate(token.Kind), [name]);

    static TokenListParser<TKind, Token<TKind>> Matching<TKind>(Func<Token<TKind>, bool> predicate, string[] expectations) => input =>
    {
        var next = input.ConsumeToken();
        return next.HasValue && predicate(next.Value) ? next : TokenListParserResult.Empty<TKind, Token<TKind>>(input, expectations);
    };

    public static TokenListParser<TKind, Token<TKind>> EqualTo<TKind>(TKind kind) =>
        Matching<TKind>(token => EqualityComparer<TKind>.Default.Equals(token.Kind, kind), [Presentation.Expected(kind)]);

    public static TokenListParser<TKind, Token<TKind>> EqualToValueIgnoreCase<TKind>(TKind kind, string value) =>
        Matching<TKind>(token => EqualityComparer<TKind>.Default.Equals(token.Kind, kind) && token.Span.EqualsValueIgnoreCase(value),
            [Presentation.Literal(value)]);
}
