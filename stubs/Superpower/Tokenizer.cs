// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower;

/// <summary>
/// Splits text into tokens. A subclass yields one result per token, from either Tokenize
/// override; the first empty result stops tokenization and is the error.
/// </summary>
public abstract class Tokenizer<TKind>
{
    public TokenList<TKind> Tokenize(string source)
    {
        var result = TryTokenize(source);
        return result.HasValue ? result.Value : throw new ParseException(result.ToString(), result.ErrorPosition);
    }

    public Result<TokenList<TKind>> TryTokenize(string source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        var span = new TextSpan(source);
        var state = new TokenizationState<TKind>();
        var tokens = new List<Token<TKind>>();
        foreach (var result in Tokenize(span, state))
        {
            if (!result.HasValue)
                return Result.CastEmpty<TKind, TokenList<TKind>>(result);

            var token = new Token<TKind>(result.Value, result.Location.Until(result.Remainder));
            tokens.Add(token);
            state.Previous = token;
        }

        return Result.Value(new TokenList<TKind>(tokens.ToArray()), span, new TextSpan(source, span.End, 0));
    }

    protected virtual IEnumerable<Result<TKind>> Tokenize(TextSpan span, TokenizationState<TKind> state) => Tokenize(span);

    protected virtual IEnumerable<Result<TKind>> Tokenize(TextSpan span) =>
        throw new NotSupportedException("A tokenizer overrides one of the Tokenize methods.");

    /// <summary>
    /// The first character that is not whitespace, or an empty result at the end of the input.
    /// </summary>
    protected static Result<char> SkipWhiteSpace(TextSpan span)
    {
        var next = span.ConsumeChar();
        while (next.HasValue && char.IsWhiteSpace(next.Value))
            next = next.Remainder.ConsumeChar();
        return next;
    }
}
