// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Display;

namespace Superpower.Model;

/// <summary>
/// The outcome of a token-list parser: a value and the tokens left over, or an error at
/// <see cref="Remainder"/>. A failure inside a token's own text (see Apply) also carries the
/// position within that text.
/// </summary>
public readonly struct TokenListParserResult<TKind, T>
{
    readonly T _value;

    internal TokenListParserResult(T value, TokenList<TKind> location, TokenList<TKind> remainder)
    {
        _value = value;
        HasValue = true;
        Location = location;
        Remainder = remainder;
        ErrorMessage = null;
        Expectations = null;
        SubTokenErrorPosition = null;
    }

    internal TokenListParserResult(TokenList<TKind> remainder, Position? subTokenErrorPosition, string? errorMessage, string[]? expectations)
    {
        _value = default!;
        HasValue = false;
        Location = remainder;
        Remainder = remainder;
        SubTokenErrorPosition = subTokenErrorPosition;
        ErrorMessage = errorMessage;
        Expectations = expectations;
    }

    public bool HasValue { get; }

    public TokenList<TKind> Location { get; }

    public TokenList<TKind> Remainder { get; }

    public Position? SubTokenErrorPosition { get; }

    public string? ErrorMessage { get; }

    public string[]? Expectations { get; }

    public Position ErrorPosition => HasValue ? Position.Empty : SubTokenErrorPosition ?? Remainder.ErrorPosition;

    /// <summary>
    /// A failure with only expectations, that consumed nothing of <paramref name="input"/>: it lets
    /// alternatives, optional and repeated forms go on. A failure with a message, including one
    /// within a token's text, is definite.
    /// </summary>
    internal bool IsMiss(TokenList<TKind> input) => !HasValue && ErrorMessage == null && Remainder == input;

    public T Value => HasValue ? _value : throw new InvalidOperationException("The result has no value: " + this);

    public override string ToString() => HasValue
        ? $"Successful parsing of {Value}."
        : Presentation.SyntaxError(ErrorPosition, ErrorMessage ?? Remainder.Unexpected, Expectations);
}

public static class TokenListParserResult
{
    public static TokenListParserResult<TKind, T> Value<TKind, T>(T value, TokenList<TKind> location, TokenList<TKind> remainder) =>
        new(value, location, remainder);

    public static TokenListParserResult<TKind, T> Empty<TKind, T>(TokenList<TKind> remainder) => new(remainder, null, null, null);

    public static TokenListParserResult<TKind, T> Empty<TKind, T>(TokenList<TKind> remainder, string errorMessage) =>
        new(remainder, null, errorMessage, null);

    public static TokenListParserResult<TKind, T> Empty<TKind, T>(TokenList<TKind> remainder, string[] expectations) =>
        new(remainder, null, null, expectations);

    /// <summary>
    /// A failure inside the text of the token at <paramref name="remainder"/>; <see cref="Position.Empty"/>
    /// leaves the error at the token itself.
    /// </summary>
    public static TokenListParserResult<TKind, T> Empty<TKind, T>(TokenList<TKind> remainder, Position errorPosition, string errorMessage) =>
        new(remainder, errorPosition.HasValue ? errorPosition : null, errorMessage, null);

    public static TokenListParserResult<TKind, U> CastEmpty<TKind, T, U>(TokenListParserResult<TKind, T> result) =>
        new(result.Remainder, result.SubTokenErrorPosition, result.ErrorMessage, result.Expectations);

    internal static TokenListParserResult<TKind, T> Merge<TKind, T>(TokenListParserResult<TKind, T> first, TokenListParserResult<TKind, T> second) =>
        new(second.Remainder, null, null, Presentation.Join(first.Expectations, second.Expectations));
}
