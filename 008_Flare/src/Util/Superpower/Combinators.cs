/*
 * Extends parser combinators for both character-level and token-level parsers. SelectCatch turns
 * an exception thrown by a value conversion into an ordinary parse failure, and Sequence chains
 * nine token parsers into one tuple. Each combinator returns a new delegate that runs the wrapped
 * parsers only when it is invoked, passing each step's remainder on to the next.
 */
using System;
using Superpower;
using Superpower.Model;

namespace Flare.Util.Superpower;

public static class Combinators
{
    /// <summary>
    /// Maps a successful parse through trySelector; if the selector throws, the result is an
    /// empty one carrying errorMessage, so a bad conversion becomes a parse error.
    /// </summary>
    public static TextParser<TResult> SelectCatch<TInput, TResult>(this TextParser<TInput> parser, Func<TInput, TResult> trySelector, string errorMessage) =>
        input =>
        {
            var first = parser(input);
            // A failed inner parse is passed on with its own position and expectations, recast to
            // the result type, so the selector never runs on a missing value.
            if (!first.HasValue)
                return Result.CastEmpty<TInput, TResult>(first);

            try
            {
                // The result spans from the original input to the inner parser's remainder, so a
                // successful conversion consumes exactly what the inner parser consumed.
                return Result.Value(trySelector(first.Value), input, first.Remainder);
            }
            catch
            {
                // The empty result is placed at the start of the input, not at the remainder, so
                // the error points to where the converted text began; the caught exception itself
                // is discarded.
                return Result.Empty<TResult>(input, errorMessage);
            }
        };

    /// <summary>
    /// Works the same way as the text-parser overload, for parsers over token lists.
    /// </summary>
    public static TokenListParser<TKind, TResult> SelectCatch<TKind, TInput, TResult>(this TokenListParser<TKind, TInput> parser, Func<TInput, TResult> trySelector, string errorMessage) =>
        input =>
        {
            var first = parser(input);
            if (!first.HasValue)
                return TokenListParserResult.CastEmpty<TKind, TInput, TResult>(first);

            try
            {
                return TokenListParserResult.Value(trySelector(first.Value), input, first.Remainder);
            }
            catch
            {
                return TokenListParserResult.Empty<TKind, TResult>(input, errorMessage);
            }
        };

    /// <summary>
    /// Runs the parsers in order, each on the previous remainder; the first failure is returned
    /// and later parsers don't run.
    /// </summary>
    public static TokenListParser<TKind, (T0, T1, T2, T3, T4, T5, T6, T7, T8)> Sequence<TKind, T0, T1, T2, T3, T4, T5, T6, T7, T8>(
        TokenListParser<TKind, T0> parser0, TokenListParser<TKind, T1> parser1, TokenListParser<TKind, T2> parser2,
        TokenListParser<TKind, T3> parser3, TokenListParser<TKind, T4> parser4, TokenListParser<TKind, T5> parser5,
        TokenListParser<TKind, T6> parser6, TokenListParser<TKind, T7> parser7, TokenListParser<TKind, T8> parser8) =>
        input =>
        {
            // Each stage starts at the previous stage's remainder. For example, if parser0
            // succeeds and parser1 fails, parser1's failure is returned unchanged apart from its
            // type, and parsers 2 to 8 never run.
            var res0 = parser0(input);
            if (!res0.HasValue) return TokenListParserResult.CastEmpty<TKind, T0, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res0);
            var res1 = parser1(res0.Remainder);
            if (!res1.HasValue) return TokenListParserResult.CastEmpty<TKind, T1, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res1);
            var res2 = parser2(res1.Remainder);
            if (!res2.HasValue) return TokenListParserResult.CastEmpty<TKind, T2, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res2);
            var res3 = parser3(res2.Remainder);
            if (!res3.HasValue) return TokenListParserResult.CastEmpty<TKind, T3, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res3);
            var res4 = parser4(res3.Remainder);
            if (!res4.HasValue) return TokenListParserResult.CastEmpty<TKind, T4, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res4);
            var res5 = parser5(res4.Remainder);
            if (!res5.HasValue) return TokenListParserResult.CastEmpty<TKind, T5, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res5);
            var res6 = parser6(res5.Remainder);
            if (!res6.HasValue) return TokenListParserResult.CastEmpty<TKind, T6, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res6);
            var res7 = parser7(res6.Remainder);
            if (!res7.HasValue) return TokenListParserResult.CastEmpty<TKind, T7, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res7);
            var res8 = parser8(res7.Remainder);
            if (!res8.HasValue) return TokenListParserResult.CastEmpty<TKind, T8, (T0, T1, T2, T3, T4, T5, T6, T7, T8)>(res8);
            // The combined result begins at the original input and ends at the last parser's
            // remainder, covering everything the nine parsers consumed.
            return TokenListParserResult.Value(
                (res0.Value, res1.Value, res2.Value, res3.Value, res4.Value, res5.Value, res6.Value, res7.Value, res8.Value),
                input, res8.Remainder);
        };
}
