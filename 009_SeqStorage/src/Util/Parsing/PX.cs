/*
 * Extends Sprache and Superpower parsers with combinators that decide when a failure counts as
 * "nothing matched here" rather than as an error worth reporting. They also turn exceptions thrown
 * while converting a parsed value into ordinary parse failures carrying a given message, and build
 * left-associative operator chains. Optional results use the private Some and None option types.
 * FormatErrorMessage turns a failed Sprache result into a one-line message with a column and the
 * expected tokens.
 */
using System;
using System.Linq;
using Seq.Storage.Filters.Expressions;
using Sprache;
using Superpower;
using Superpower.Model;
using Parse = Sprache.Parse;
using Result = Sprache.Result;

namespace Seq.Storage.Util.Parsing
{
    static class PX
    {
        /// <summary>
        /// Option holding a value; Get and GetOrDefault both return it.
        /// </summary>
        class Some<T> : IOption<T>
        {
            readonly T _value;

            public Some(T value)
            {
                this._value = value;
            }

            public T GetOrDefault()
            {
                return _value;
            }

            public T Get()
            {
                return _value;
            }

            public bool IsEmpty
            {
                get { return false; }
            }

            public bool IsDefined
            {
                get { return true; }
            }
        }

        /// <summary>
        /// Empty option: GetOrDefault yields default(T) and Get throws InvalidOperationException.
        /// </summary>
        class None<T> : IOption<T>
        {
            public T GetOrDefault()
            {
                return default(T);
            }

            public T Get()
            {
                throw new InvalidOperationException("There is no value.");
            }

            public bool IsEmpty
            {
                get { return true; }
            }

            public bool IsDefined
            {
                get { return false; }
            }
        }

        public static Parser<IOption<T>> XOptional<T>(this Parser<T> parser)
        {
            if (parser == null) throw new ArgumentNullException("parser");

            return i =>
            {
                var r = parser(i);

                if (r.WasSuccessful)
                    return Result.Success(new Some<T>(r.Value), r.Remainder);

                // A failure that consumed nothing means the optional part is absent, so the parse
                // succeeds with None at the original input; a failure after consuming input stays
                // a failure, so partial matches are reported.
                if (r.Remainder.Equals(i))
                    return Result.Success(new None<T>(), i);

                return Result.Failure<IOption<T>>(r.Remainder, r.Message, r.Expectations);
            };
        }

        public static Parser<T> XChainOperator<T, TOp>(Parser<TOp> op, Parser<T> operand, Func<TOp, T, T, T> apply)
        {
            // Example: operands 1, 2, 3 joined by "-" fold as (1 - 2) = -1, then (-1 - 3) = -4,
            // which is left-associative.
            return from first in operand
                   from rest in XChainOperatorRest(first, op, operand, apply)
                   select rest;
        }

        public static Parser<T> XChainOperatorRest<T, TOp>(T firstOperand, Parser<TOp> op, Parser<T> operand, Func<TOp, T, T, T> apply)
        {
            // Each step folds the operator and next operand into the accumulated left value and
            // recurses. XOr returns the accumulated value only when the attempt failed without
            // consuming input, so an operator followed by a bad operand is a failure.
            return (
                       from opvalue in op
                       from operandValue in operand
                       from r in XChainOperatorRest(
                           apply(opvalue, firstOperand, operandValue), op, operand, apply)
                       select r).XOr(Parse.Return(firstOperand));
        }

        public static string FormatErrorMessage<T>(this IResult<T> parseResult)
        {
            string errorMessage = "Syntax error (col " + parseResult.Remainder.Column + "): " + parseResult.Message;
            // A message that already ends in a period is treated as complete, and no expectations
            // are appended.
            if (!errorMessage.EndsWith("."))
            {
                // Example: expectations "(", "number", "end of input" give ", expected ( or
                // number." and three kept items a, b, c give "a, b or c".
                var expectations = parseResult.Expectations.Where(e => e != "end of input").ToArray();
                if (expectations.Length > 0)
                {
                    errorMessage += ", expected ";
                    errorMessage += string.Join(", ", expectations.Take(expectations.Length - 1));

                    if (expectations.Length > 1)
                        errorMessage += " or ";

                    errorMessage += expectations.Last();
                }
                errorMessage += ".";
            }
            return errorMessage;
        }

        // Like Parse.Or, but returns the _first one_ that matched as far as it could since the remainder
        // is advanced (including non-zero-width matches).
        public static Parser<T> OrderedOr<T>(this Parser<T> first, Parser<T> second)
        {
            if (first == null) throw new ArgumentNullException("first");
            if (second == null) throw new ArgumentNullException("second");

            return i =>
            {
                var fr = first(i);
                if (!fr.WasSuccessful)
                    return second(i);

                // Reference equality with the original input marks a success that consumed
                // nothing; the second parser's result then wins if it succeeds, otherwise the
                // first's empty match is kept.
                if (ReferenceEquals(fr.Remainder, i) /* zero-width; prefer right */)
                {
                    return second(i).IfFailure(_ => fr);
                }
                
                // m.Location advanced; prefer left
                return fr;
                
            };
        }

        public static Parser<T> Backtrack<T>(this Parser<T> parser)
        {
            // A success is returned unchanged; a failure is reported at the starting input, so XOr
            // and XOptional see it as consuming nothing and may try alternatives.
            return i =>
                parser(i)
                    .IfSuccess(r => r)
                    .IfFailure(r => Result.Failure<T>(i, r.Message, r.Expectations));
        }

        public static Parser<U> TryConvert<T, U>(this Parser<T> parser, Func<T, U> tryConvert, string errorMessage)
        {
            return i =>
            {
                var r = parser(i);
                if (!r.WasSuccessful)
                    return Result.Failure<U>(r.Remainder, r.Message, r.Expectations);

                try
                {
                    return Result.Success(tryConvert(r.Value), r.Remainder);
                }
                catch
                {
                    // Any exception from the converter becomes a failure after the parsed text,
                    // carrying the given message and no expectations.
                    return Result.Failure<U>(r.Remainder, errorMessage, Enumerable.Empty<string>());
                }
            };
        }

        public static TextParser<U> SelectCatch<T, U>(this TextParser<T> parser, Func<T, U> trySelector, string errorMessage)
        {
            if (parser == null) throw new ArgumentNullException("parser");
            if (trySelector == null) throw new ArgumentNullException("trySelector");
            if (errorMessage == null) throw new ArgumentNullException("errorMessage");

            return i =>
            {
                var r = parser(i);
                // An empty result passes through, only retyped.
                if (!r.HasValue)
                    return Superpower.Model.Result.CastEmpty<T, U>(r);

                try
                {
                    return Superpower.Model.Result.Value(trySelector(r.Value), i, r.Remainder);
                }
                catch
                {
                    // A conversion exception becomes an empty result at the start of this parser's
                    // input rather than after the parsed text.
                    return Superpower.Model.Result.Empty<U>(i, errorMessage);
                }
            };
        }

        public static TokenListParser<TTokenKind, U> SelectCatch<TTokenKind, T, U>(this TokenListParser<TTokenKind, T> parser, Func<T, U> trySelector, string errorMessage)
        {
            if (parser == null) throw new ArgumentNullException("parser");
            if (trySelector == null) throw new ArgumentNullException("trySelector");
            if (errorMessage == null) throw new ArgumentNullException("errorMessage");

            return i =>
            {
                var r = parser(i);
                if (!r.HasValue)
                    return TokenListParserResult.CastEmpty<TTokenKind, T, U>(r);

                try
                {
                    // Same scheme for token parsers: a success spans from i to the inner
                    // remainder, and an exception gives an empty result at i.
                    return TokenListParserResult.Value(trySelector(r.Value), i, r.Remainder);
                }
                catch
                {
                    return TokenListParserResult.Empty<TTokenKind, U>(i, errorMessage);
                }
            };
        }
    }
}
