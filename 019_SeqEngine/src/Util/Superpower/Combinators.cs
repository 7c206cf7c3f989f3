/*
 * Extra Superpower combinators for building expression parsers: result mapping that turns thrown
 * exceptions into parse failures, a left-folding operator chain with a trailing modifier, error
 * hiding, fixed-arity sequencing into tuples, an optional form with a default, and a nesting-depth
 * guard. Each returns a new parser delegate that threads one step's remainder into the next. Where
 * a step fails, most of them pass that failure on through CastEmpty, so its position and
 * expectations survive.
 */
using System;
using System.Threading;
using Superpower;
using Superpower.Model;

namespace Seq.Engine.Util.Superpower;

public static class Combinators
{
    /// <summary>
    /// Arguments are checked when the parser is built, not when it runs; a failed inner parse is
    /// passed on unchanged, and the selector runs only on success.
    /// </summary>
    public static TextParser<TResult> SelectCatch<TInput, TResult>(this TextParser<TInput> parser, Func<TInput, TResult> trySelector, string errorMessage)
    {
        if (parser == null) throw new ArgumentNullException(nameof(parser));
        if (trySelector == null) throw new ArgumentNullException(nameof(trySelector));
        if (errorMessage == null) throw new ArgumentNullException(nameof(errorMessage));
        return input =>
        {
            var first = parser(input);
            if (!first.HasValue)
                return Result.CastEmpty<TInput, TResult>(first);

            // Any exception from trySelector, whatever its type, becomes a failure at the start of
            // input rather than after the consumed text, carrying errorMessage; on success the
            // result spans from input to the inner remainder.
            try
            {
                return Result.Value(trySelector(first.Value), input, first.Remainder);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                return Result.Empty<TResult>(input, errorMessage);
            }
        };
    }

    /// <summary>
    /// Behaves like the TextParser overload, but for token-list parsers.
    /// </summary>
    public static TokenListParser<TTokenKind, TResult> SelectCatch<TTokenKind, TInput, TResult>(
        this TokenListParser<TTokenKind, TInput> parser,
        Func<TInput, TResult> trySelector,
        string errorMessage)
    {
        if (parser == null) throw new ArgumentNullException(nameof(parser));
        if (trySelector == null) throw new ArgumentNullException(nameof(trySelector));
        if (errorMessage == null) throw new ArgumentNullException(nameof(errorMessage));
        return input =>
        {
            var first = parser(input);
            if (!first.HasValue)
                return TokenListParserResult.CastEmpty<TTokenKind, TInput, TResult>(first);

            try
            {
                return TokenListParserResult.Value(trySelector(first.Value), input, first.Remainder);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
                return TokenListParserResult.Empty<TTokenKind, TResult>(input, errorMessage);
            }
        };
    }

    /// <summary>
    /// Parses operand, then any number of operator, operand and modifier groups, folding left: for
    /// a + b m1 - c m2 the value is apply(-, apply(+, a, b, m1), c, m2). A modify failure fails the
    /// whole chain, so an absent modifier only parses if modify can succeed without consuming
    /// tokens.
    /// </summary>
    public static TokenListParser<TKind, TResult> ChainModified<TKind, TResult, TOperator, TModifier>(
        TokenListParser<TKind, TOperator> @operator,
        TokenListParser<TKind, TResult> operand,
        TokenListParser<TKind, TModifier> modify,
        Func<TOperator, TResult, TResult, TModifier, TResult> apply)
    {
        if (@operator == null) throw new ArgumentNullException(nameof(@operator));
        if (operand == null) throw new ArgumentNullException(nameof(operand));
        if (modify == null) throw new ArgumentNullException(nameof(modify));
        if (apply == null) throw new ArgumentNullException(nameof(apply));

        return Parser;

        TokenListParserResult<TKind, TResult> Parser(TokenList<TKind> input)
        {
            var result = operand(input);
            if (!result.HasValue)
                return result;

            var value = result.Value;
            var next = result.Remainder;

            var func = @operator(next);
            // The loop continues after a failed operator only if that failure consumed tokens or
            // reported a sub-token error, and then returns that error; a clean failure that
            // consumed nothing ends the chain, with next just after the last operand or modifier.
            while (func.HasValue || func.SubTokenErrorPosition.HasValue || next != func.Remainder)
            {
                if (!func.HasValue)
                    return TokenListParserResult.CastEmpty<TKind, TOperator, TResult>(func);

                result = operand(func.Remainder);
                next = result.Remainder;
                if (!result.HasValue)
                    return result;

                var modifier = modify(next);
                next = modifier.Remainder;
                if (!modifier.HasValue)
                    return TokenListParserResult.CastEmpty<TKind, TModifier, TResult>(modifier);

                // apply always receives the accumulated left value, so operators at one level
                // group from left to right.
                value = apply(func.Value, value, result.Value, modifier.Value);
                func = @operator(next);
            }

            return TokenListParserResult.Value(value, input, next);
        }
    }
    
    /// <summary>
    /// Drops a failure's expectations and position, reporting an empty failure at the start of i,
    /// so this parser disappears from "expected" messages; successes pass through untouched.
    /// </summary>
    public static TokenListParser<TKind, TResult> Hidden<TKind, TResult>(this TokenListParser<TKind, TResult> parser) =>
        i =>
        {
            var output = parser(i);
            return !output.HasValue ? TokenListParserResult.Empty<TKind, TResult>(i) : output;
        };

    /// <summary>
    /// Runs the three parsers in order, each on the previous remainder, and returns the first
    /// failure cast to the tuple type; on success the result spans from input to the last
    /// remainder.
    /// </summary>
    public static TokenListParser<TKind, (T0, T1, T2)> Sequence<TKind, T0, T1, T2>(
        this TokenListParser<TKind, T0> parser0,
        TokenListParser<TKind, T1> parser1,
        TokenListParser<TKind, T2> parser2) =>
        input =>
        {
            var res0 = parser0(input);
            if (!res0.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T0, (T0, T1, T2)>(res0);

            var res1 = parser1(res0.Remainder);

            if (!res1.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T1, (T0, T1, T2)>(res1);

            var res2 = parser2(res1.Remainder);

            if (!res2.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T2, (T0, T1, T2)>(res2);

            return TokenListParserResult.Value<TKind, (T0, T1, T2)>(
                (res0.Value, res1.Value, res2.Value),
                input,
                res2.Remainder);
        };

    /// <summary>
    /// The ten-parser form follows the same chain as the three-parser one.
    /// </summary>
    public static TokenListParser<TKind, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)> Sequence<TKind, T0, T1, T2, T3, T4, T5, T6, T7, T8, T9>(
        this TokenListParser<TKind, T0> parser0,
        TokenListParser<TKind, T1> parser1,
        TokenListParser<TKind, T2> parser2,
        TokenListParser<TKind, T3> parser3,
        TokenListParser<TKind, T4> parser4,
        TokenListParser<TKind, T5> parser5,
        TokenListParser<TKind, T6> parser6,
        TokenListParser<TKind, T7> parser7,
        TokenListParser<TKind, T8> parser8,
        TokenListParser<TKind, T9> parser9) =>
        input =>
        {
            var res0 = parser0(input);
            if (!res0.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T0, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res0);

            var res1 = parser1(res0.Remainder);

            if (!res1.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T1, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res1);

            var res2 = parser2(res1.Remainder);

            if (!res2.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T2, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res2);

            var res3 = parser3(res2.Remainder);

            if (!res3.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T3, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res3);

            var res4 = parser4(res3.Remainder);

            if (!res4.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T4, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res4);

            var res5 = parser5(res4.Remainder);

            if (!res5.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T5, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res5);

            var res6 = parser6(res5.Remainder);

            if (!res6.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T6, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res6);

            var res7 = parser7(res6.Remainder);

            if (!res7.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T7, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res7);

            var res8 = parser8(res7.Remainder);

            if (!res8.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T8, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res8);

            var res9 = parser9(res8.Remainder);

            if (!res9.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T9, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(res9);

            return TokenListParserResult.Value<TKind, (T0, T1, T2, T3, T4, T5, T6, T7, T8, T9)>(
                (res0.Value, res1.Value, res2.Value, res3.Value, res4.Value, res5.Value, res6.Value, res7.Value, res8.Value, res9.Value),
                input,
                res9.Remainder);
        };

    /// <summary>
    /// Or tries the fallback only when the parser fails without consuming input, so a partial match
    /// still fails; otherwise the result is default(T?) and nothing is consumed.
    /// </summary>
    public static TokenListParser<TKind, T?> OptionalOrNull<TKind, T>(this TokenListParser<TKind, T> parser)
    {
        if (parser == null) throw new ArgumentNullException(nameof(parser));
        return parser.Select(r => (T?)r).Or(Parse.Return<TKind, T?>(default));
    }

    /// <summary>
    /// The depth counter is one AsyncLocal per call to ToMaximumDepth, shared by every run of the
    /// returned parser in the same async flow, so recursive use counts each nested entry.
    /// </summary>
    public static TokenListParser<TKind, T> ToMaximumDepth<TKind, T>(this TokenListParser<TKind, T> parser, uint maximumDepth)
    {
        var parserLocal = new AsyncLocal<uint>();

        return i =>
        {
            // With maximumDepth 2, the outer entry moves the count from 0 to 1 and a nested one
            // moves it to 2; a third nested entry then fails here without calling parser, and
            // Position.Empty gives the error no location.
            if (parserLocal.Value == maximumDepth)
                return TokenListParserResult.Empty<TKind, T>(i, Position.Empty, "the maximum allowed expression nesting depth was reached");

            try
            {
                parserLocal.Value++;
                return parser(i);
            }
            finally
            {
                // The finally restores the count even if parser throws, so a later parse starts
                // from the same depth.
                parserLocal.Value--;
            }
        };
    }
}
