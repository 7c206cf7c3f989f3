// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Model;

namespace Superpower;

/// <summary>
/// Parsers built from other parsers rather than from input.
/// </summary>
public static class Parse
{
    /// <summary>
    /// Defers to a parser that is not yet built, for recursive grammars.
    /// </summary>
    public static TokenListParser<TKind, T> Ref<TKind, T>(Func<TokenListParser<TKind, T>> reference)
    {
        TokenListParser<TKind, T>? parser = null;
        return input => (parser ??= reference())(input);
    }

    public static TokenListParser<TKind, T> Return<TKind, T>(T value) => input => TokenListParserResult.Value(value, input, input);

    /// <summary>
    /// The first alternative that does not miss.
    /// </summary>
    public static TokenListParser<TKind, T> OneOf<TKind, T>(params TokenListParser<TKind, T>[] parsers) => parsers.Aggregate(Combinators.Or);

    public static TokenListParser<TKind, (T, U)> Sequence<TKind, T, U>(TokenListParser<TKind, T> first, TokenListParser<TKind, U> second) =>
        first.SelectMany(_ => second, (t, u) => (t, u));

    public static TokenListParser<TKind, (T, U, V)> Sequence<TKind, T, U, V>(TokenListParser<TKind, T> first, TokenListParser<TKind, U> second, TokenListParser<TKind, V> third) =>
        first.SelectMany(_ => second, (t, u) => (t, u)).SelectMany(_ => third, (tu, v) => (tu.t, tu.u, v));

    /// <summary>
    /// Left-associative operator chain: "a op b op c" gives apply(op, apply(op, a, b), c); it ends
    /// where the operator misses.
    /// </summary>
    public static TokenListParser<TKind, T> Chain<TKind, T, TOperator>(TokenListParser<TKind, TOperator> @operator,
        TokenListParser<TKind, T> operand, Func<TOperator, T, T, T> apply) => input =>
    {
        var result = operand(input);
        if (!result.HasValue)
            return result;

        var value = result.Value;
        var remainder = result.Remainder;
        while (true)
        {
            var op = @operator(remainder);
            if (op.IsMiss(remainder))
                return TokenListParserResult.Value(value, input, remainder);
            if (!op.HasValue)
                return TokenListParserResult.CastEmpty<TKind, TOperator, T>(op);

            result = operand(op.Remainder);
            if (!result.HasValue)
                return result;

            value = apply(op.Value, value, result.Value);
            remainder = result.Remainder;
        }
    };
}
