// Stand-in for the Superpower package, written from its callers in this repository.
using System.Collections;
using Superpower.Display;

namespace Superpower.Model;

/// <summary>
/// The tokens a tokenizer produced, read from a position onwards; what token-list parsers read.
/// </summary>
public readonly struct TokenList<TKind> : IEquatable<TokenList<TKind>>, IEnumerable<Token<TKind>>
{
    readonly Token<TKind>[]? _tokens;

    public TokenList(Token<TKind>[] tokens) : this(tokens, 0) { }

    TokenList(Token<TKind>[] tokens, int position)
    {
        _tokens = tokens;
        Position = position;
    }

    /// <summary>
    /// The index of the next token.
    /// </summary>
    public int Position { get; }

    public bool IsAtEnd => _tokens == null || Position >= _tokens.Length;

    public TokenListParserResult<TKind, Token<TKind>> ConsumeToken() => IsAtEnd
        ? TokenListParserResult.Empty<TKind, Token<TKind>>(this)
        : TokenListParserResult.Value(_tokens![Position], this, new TokenList<TKind>(_tokens, Position + 1));

    /// <summary>
    /// The list from the token before this position: where a token that was just consumed sits.
    /// </summary>
    internal TokenList<TKind> Previous => new(_tokens!, Position - 1);

    /// <summary>
    /// Where an error here is reported: at the next token, or just past the last one.
    /// </summary>
    internal Position ErrorPosition => !IsAtEnd ? _tokens![Position].Position
        : _tokens is { Length: > 0 } ? _tokens[^1].Span.End : Model.Position.Empty;

    internal string Unexpected => IsAtEnd ? "unexpected end of input" : Presentation.Unexpected(_tokens![Position]);

    public IEnumerator<Token<TKind>> GetEnumerator()
    {
        for (var i = Position; i < (_tokens?.Length ?? 0); ++i)
            yield return _tokens![i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Equals(TokenList<TKind> other) => ReferenceEquals(_tokens, other._tokens) && Position == other.Position;

    public override bool Equals(object? obj) => obj is TokenList<TKind> other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_tokens?.Length, Position);

    public static bool operator ==(TokenList<TKind> left, TokenList<TKind> right) => left.Equals(right);

    public static bool operator !=(TokenList<TKind> left, TokenList<TKind> right) => !left.Equals(right);
}
