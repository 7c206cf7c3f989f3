// Stand-in for the Superpower package, written from its callers in this repository.
using Superpower.Display;
using Superpower.Model;

namespace Superpower;

/// <summary>
/// Combinators over text and token-list parsers. A parser that misses (fails with expectations
/// only, without consuming input) lets alternatives, optional and repeated forms go on; one that
/// fails after consuming input is an error, unless Try turns it back to its start, and so is a
/// failure with a message.
/// </summary>
public static class Combinators
{
    /// <summary>
    /// Superpower's Try keeps a failure where it happened and marks it as one to backtrack from.
    /// This stub instead moves the failure back to the start of the input, so the error is reported
    /// there. A failure that carries a message is not a miss, so Or still stops at it.
    /// </summary>
    public static TextParser<T> Try<T>(this TextParser<T> parser) => input =>
    {
        var result = parser(input);
        return result.HasValue ? result : new Result<T>(input, result.ErrorMessage, result.Expectations);
    };

    /// <summary>
    /// In Superpower, Or also tries rhs after a failure that has a message but consumed nothing.
    /// Here rhs is tried only after a miss, so that failure is returned as it stands.
    /// </summary>
    public static TextParser<T> Or<T>(this TextParser<T> lhs, TextParser<T> rhs) => input =>
    {
        var first = lhs(input);
        if (!first.IsMiss(input))
            return first;

        var second = rhs(input);
        return second.IsMiss(input) ? Result.Merge(first, second) : second;
    };

    public static TextParser<U> Select<T, U>(this TextParser<T> parser, Func<T, U> selector) => input =>
    {
        var result = parser(input);
        return result.HasValue ? Result.Value(selector(result.Value), input, result.Remainder) : Result.CastEmpty<T, U>(result);
    };

    public static TextParser<U> Value<T, U>(this TextParser<T> parser, U value) => parser.Select(_ => value);

    public static TextParser<V> SelectMany<T, U, V>(this TextParser<T> parser, Func<T, TextParser<U>> selector, Func<T, U, V> projector) => input =>
    {
        var first = parser(input);
        if (!first.HasValue)
            return Result.CastEmpty<T, V>(first);

        var second = selector(first.Value)(first.Remainder);
        return second.HasValue
            ? Result.Value(projector(first.Value, second.Value), input, second.Remainder)
            : Result.CastEmpty<U, V>(second);
    };

    public static TextParser<U> Then<T, U>(this TextParser<T> first, Func<T, TextParser<U>> second) => first.SelectMany(second, (_, u) => u);

    public static TextParser<U> IgnoreThen<T, U>(this TextParser<T> first, TextParser<U> second) => first.SelectMany(_ => second, (_, u) => u);

    /// <summary>
    /// Zero or more; stops at the first miss.
    /// </summary>
    public static TextParser<T[]> Many<T>(this TextParser<T> parser) => input =>
    {
        var items = new List<T>();
        var remainder = input;
        while (true)
        {
            var result = parser(remainder);
            if (result.IsMiss(remainder) || result.HasValue && result.Remainder == remainder)
                return Result.Value(items.ToArray(), input, remainder);
            if (!result.HasValue)
                return Result.CastEmpty<T, T[]>(result);

            items.Add(result.Value);
            remainder = result.Remainder;
        }
    };

    public static TextParser<T[]> AtLeastOnce<T>(this TextParser<T> parser) =>
        parser.SelectMany(_ => parser.Many(), (first, rest) => rest.Prepend(first).ToArray());

    public static TextParser<T[]> Repeat<T>(this TextParser<T> parser, int count) => input =>
    {
        var items = new T[count];
        var remainder = input;
        for (var i = 0; i < count; ++i)
        {
            var result = parser(remainder);
            if (!result.HasValue)
                return Result.CastEmpty<T, T[]>(result);
            items[i] = result.Value;
            remainder = result.Remainder;
        }

        return Result.Value(items, input, remainder);
    };

    public static TextParser<T> OptionalOrDefault<T>(this TextParser<T> parser, T defaultValue = default!) => input =>
    {
        var result = parser(input);
        return result.IsMiss(input) ? Result.Value(defaultValue, input, input) : result;
    };

    /// <summary>
    /// A miss reports <paramref name="name"/> as what was expected.
    /// </summary>
    public static TextParser<T> Named<T>(this TextParser<T> parser, string name) => input =>
    {
        var result = parser(input);
        return result.IsMiss(input) ? Result.Empty<T>(input, [name]) : result;
    };

    public static TextParser<T> AtEnd<T>(this TextParser<T> parser) => input =>
    {
        var result = parser(input);
        return !result.HasValue || result.Remainder.IsAtEnd ? result : Result.Empty<T>(result.Remainder, ["end of input"]);
    };

    /// <summary>
    /// Reads the whole of the span that <paramref name="parser"/> matched with <paramref name="valueParser"/>.
    /// </summary>
    public static TextParser<U> Apply<U>(this TextParser<TextSpan> parser, TextParser<U> valueParser) => input =>
    {
        var result = parser(input);
        if (!result.HasValue)
            return Result.CastEmpty<TextSpan, U>(result);

        var value = valueParser.AtEnd()(result.Value);
        return value.HasValue ? Result.Value(value.Value, input, result.Remainder) : value;
    };

    public static Result<T> TryParse<T>(this TextParser<T> parser, string input) => parser(new TextSpan(input));

    /// <summary>
    /// This is the same as the text-parser Try. The failure moves back to the start of the input
    /// rather than being marked for backtracking, and one with a message still stops Or.
    /// </summary>
    public static TokenListParser<TKind, T> Try<TKind, T>(this TokenListParser<TKind, T> parser) => input =>
    {
        var result = parser(input);
        return result.HasValue ? result : new TokenListParserResult<TKind, T>(input, null, result.ErrorMessage, result.Expectations);
    };

    // The token-list forms of Or, Value, IgnoreThen, OptionalOrDefault, Named and Apply are plain
    // methods, as callers call them by name through `using static Superpower.Combinators` (which
    // imports no extension methods); TokenListCombinators holds their extension forms.

    public static TokenListParser<TKind, T> Or<TKind, T>(TokenListParser<TKind, T> lhs, TokenListParser<TKind, T> rhs) => input =>
    {
        // Unlike Superpower, rhs is not tried after a failure that has a message but consumed
        // nothing.
        var first = lhs(input);
        if (!first.IsMiss(input))
            return first;

        var second = rhs(input);
        return second.IsMiss(input) ? TokenListParserResult.Merge(first, second) : second;
    };

    public static TokenListParser<TKind, U> Value<TKind, T, U>(TokenListParser<TKind, T> parser, U value) => parser.Select(_ => value);

    public static TokenListParser<TKind, U> IgnoreThen<TKind, T, U>(TokenListParser<TKind, T> first, TokenListParser<TKind, U> second) =>
        first.SelectMany(_ => second, (_, u) => u);

    public static TokenListParser<TKind, T> OptionalOrDefault<TKind, T>(TokenListParser<TKind, T> parser, T defaultValue = default!) => input =>
    {
        var result = parser(input);
        return result.IsMiss(input) ? TokenListParserResult.Value(defaultValue, input, input) : result;
    };

    /// <summary>
    /// A miss reports <paramref name="name"/> as what was expected.
    /// </summary>
    public static TokenListParser<TKind, T> Named<TKind, T>(TokenListParser<TKind, T> parser, string name) => input =>
    {
        var result = parser(input);
        return result.IsMiss(input) ? TokenListParserResult.Empty<TKind, T>(input, [name]) : result;
    };

    /// <summary>
    /// Reads the whole text of the token that <paramref name="parser"/> matched with
    /// <paramref name="valueParser"/>. A failure is reported at that token, with the position
    /// within its text.
    /// </summary>
    public static TokenListParser<TKind, U> Apply<TKind, U>(TokenListParser<TKind, Token<TKind>> parser, TextParser<U> valueParser) => input =>
    {
        var result = parser(input);
        if (!result.HasValue)
            return TokenListParserResult.CastEmpty<TKind, Token<TKind>, U>(result);

        var value = valueParser.AtEnd()(result.Value.Span);
        return value.HasValue
            ? TokenListParserResult.Value(value.Value, input, result.Remainder)
            : new TokenListParserResult<TKind, U>(result.Remainder.Previous, value.ErrorPosition,
                value.ErrorMessage ?? Presentation.Unexpected(value.Remainder), value.Expectations);
    };

    public static TokenListParser<TKind, U> Select<TKind, T, U>(this TokenListParser<TKind, T> parser, Func<T, U> selector) => input =>
    {
        var result = parser(input);
        return result.HasValue
            ? TokenListParserResult.Value(selector(result.Value), input, result.Remainder)
            : TokenListParserResult.CastEmpty<TKind, T, U>(result);
    };

    public static TokenListParser<TKind, V> SelectMany<TKind, T, U, V>(this TokenListParser<TKind, T> parser,
        Func<T, TokenListParser<TKind, U>> selector, Func<T, U, V> projector) => input =>
    {
        var first = parser(input);
        if (!first.HasValue)
            return TokenListParserResult.CastEmpty<TKind, T, V>(first);

        var second = selector(first.Value)(first.Remainder);
        return second.HasValue
            ? TokenListParserResult.Value(projector(first.Value, second.Value), input, second.Remainder)
            : TokenListParserResult.CastEmpty<TKind, U, V>(second);
    };

    public static TokenListParser<TKind, U> Then<TKind, T, U>(this TokenListParser<TKind, T> first, Func<T, TokenListParser<TKind, U>> second) =>
        first.SelectMany(second, (_, u) => u);

    /// <summary>
    /// In Superpower, the third argument is an error message that defaults to "unsatisfied
    /// condition", so a rejected value fails with that message. Here it becomes an expectation, or
    /// none at all. The failure is then a miss, which Or, Many and OptionalOrDefault pass over.
    /// </summary>
    public static TokenListParser<TKind, T> Where<TKind, T>(this TokenListParser<TKind, T> parser, Func<T, bool> predicate, string? expectation = null) => input =>
    {
        var result = parser(input);
        if (!result.HasValue || predicate(result.Value))
            return result;
        return expectation == null ? TokenListParserResult.Empty<TKind, T>(input) : TokenListParserResult.Empty<TKind, T>(input, [expectation]);
    };

    public static TokenListParser<TKind, T[]> Many<TKind, T>(this TokenListParser<TKind, T> parser) => input =>
    {
        var items = new List<T>();
        var remainder = input;
        while (true)
        {
            var result = parser(remainder);
            if (result.IsMiss(remainder) || result.HasValue && result.Remainder == remainder)
                return TokenListParserResult.Value(items.ToArray(), input, remainder);
            if (!result.HasValue)
                return TokenListParserResult.CastEmpty<TKind, T, T[]>(result);

            items.Add(result.Value);
            remainder = result.Remainder;
        }
    };

    public static TokenListParser<TKind, T[]> AtLeastOnce<TKind, T>(this TokenListParser<TKind, T> parser) =>
        parser.SelectMany(_ => parser.Many(), (first, rest) => rest.Prepend(first).ToArray());

    public static TokenListParser<TKind, T[]> AtLeastOnceDelimitedBy<TKind, T, U>(this TokenListParser<TKind, T> parser, TokenListParser<TKind, U> delimiter) =>
        parser.SelectMany(_ => IgnoreThen(delimiter, parser).Many(), (first, rest) => rest.Prepend(first).ToArray());

    public static TokenListParser<TKind, T[]> ManyDelimitedBy<TKind, T, U>(this TokenListParser<TKind, T> parser, TokenListParser<TKind, U> delimiter) =>
        OptionalOrDefault(parser.AtLeastOnceDelimitedBy(delimiter), []);

    public static TokenListParser<TKind, T> Between<TKind, T, U, V>(this TokenListParser<TKind, T> parser, TokenListParser<TKind, U> left, TokenListParser<TKind, V> right) =>
        IgnoreThen(left, parser).Then(value => Value(right, value));

    public static TokenListParser<TKind, T?> Optional<TKind, T>(this TokenListParser<TKind, T> parser) where T : struct =>
        OptionalOrDefault(parser.Select(value => (T?)value));

    public static TokenListParser<TKind, T> AtEnd<TKind, T>(this TokenListParser<TKind, T> parser) => input =>
    {
        var result = parser(input);
        return !result.HasValue || result.Remainder.IsAtEnd ? result : TokenListParserResult.Empty<TKind, T>(result.Remainder, ["end of input"]);
    };

    public static TokenListParserResult<TKind, T> TryParse<TKind, T>(this TokenListParser<TKind, T> parser, TokenList<TKind> input) => parser(input);

    public static T Parse<TKind, T>(this TokenListParser<TKind, T> parser, TokenList<TKind> input)
    {
        var result = parser(input);
        return result.HasValue ? result.Value : throw new ParseException(result.ToString(), result.ErrorPosition);
    }
}

/// <summary>
/// Extension forms of the token-list combinators that <see cref="Combinators"/> holds as plain methods.
/// </summary>
public static class TokenListCombinators
{
    public static TokenListParser<TKind, T> Or<TKind, T>(this TokenListParser<TKind, T> lhs, TokenListParser<TKind, T> rhs) =>
        Combinators.Or(lhs, rhs);

    public static TokenListParser<TKind, U> Value<TKind, T, U>(this TokenListParser<TKind, T> parser, U value) =>
        Combinators.Value(parser, value);

    public static TokenListParser<TKind, U> IgnoreThen<TKind, T, U>(this TokenListParser<TKind, T> first, TokenListParser<TKind, U> second) =>
        Combinators.IgnoreThen(first, second);

    public static TokenListParser<TKind, T> OptionalOrDefault<TKind, T>(this TokenListParser<TKind, T> parser, T defaultValue = default!) =>
        Combinators.OptionalOrDefault(parser, defaultValue);

    public static TokenListParser<TKind, T> Named<TKind, T>(this TokenListParser<TKind, T> parser, string name) =>
        Combinators.Named(parser, name);

    public static TokenListParser<TKind, U> Apply<TKind, U>(this TokenListParser<TKind, Token<TKind>> parser, TextParser<U> valueParser) =>
        Combinators.Apply(parser, valueParser);
}
