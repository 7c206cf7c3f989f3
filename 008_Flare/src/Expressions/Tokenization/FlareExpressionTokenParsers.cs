/*
 * Superpower text parsers that the tokenizer runs at its current position to recognize
 * multi-character lexemes: compound operators, hex and decimal numbers, durations, quoted strings,
 * regular expressions and double-quoted text. Most of them only measure how much input a lexeme
 * covers, because the tokenizer keeps just the span. DurationTimeComponent and DurationTimeValue
 * instead build a structured value out of time components.
 */
using System.Globalization;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using Superpower.Tokenizers;
using Flare.Queries.Ast;
using Flare.Util.Superpower;

namespace Flare.Expressions.Tokenization;

static class FlareExpressionTokenParsers
{
    static readonly TextParser<FlareExpressionToken> DoubleEqual = Span.EqualTo("==")
        .Value(FlareExpressionToken.DoubleEquals);
    
    static readonly TextParser<FlareExpressionToken> BangNotEqual = Span.EqualTo("!=")
        .Value(FlareExpressionToken.BangEquals);

    static readonly TextParser<FlareExpressionToken> DoubleAnd = Span.EqualTo("&&")
        .Value(FlareExpressionToken.DoubleAmpersand);
    
    static readonly TextParser<FlareExpressionToken> DoubleOr = Span.EqualTo("||")
        .Value(FlareExpressionToken.DoubleBar);

    /// <summary>
    /// These four operators are the ones the tokenizer rejects in query syntax.
    /// </summary>
    static readonly TextParser<FlareExpressionToken> FilterOnlyCompoundOperator = DoubleAnd.Or(DoubleOr).Or(BangNotEqual).Or(DoubleEqual);
    
    static readonly TextParser<FlareExpressionToken> LessOrEqual = Span.EqualTo("<=")
        .Value(FlareExpressionToken.LessThanOrEqual);
    
    static readonly TextParser<FlareExpressionToken> GreaterOrEqual = Span.EqualTo(">=")
        .Value(FlareExpressionToken.GreaterThanOrEqual);
    
    static readonly TextParser<FlareExpressionToken> NotEqual = Span.EqualTo("<>")
        .Value(FlareExpressionToken.NotEqual);
    
    /// <summary>
    /// Try makes a partial match, such as the `&lt;` of `&lt;&gt;`, backtrack so the next
    /// alternative sees the whole input; when none of them match, the tokenizer falls back to its
    /// single-character table.
    /// </summary>
    public static readonly TextParser<FlareExpressionToken> CompoundOperator = FilterOnlyCompoundOperator
        .Try().Or(GreaterOrEqual)
        .Or(LessOrEqual.Try()).Or(NotEqual);
    
    // integer-literal
    public static readonly TextParser<string> HexInteger = Span.EqualTo("0x")
        .IgnoreThen(Numerics.HexDigits).Select(chars => chars.ToStringValue());
    
    /// <summary>
    /// A doubled quote inside the literal stands for one quote, so `'it''s'` yields `it's`.
    /// </summary>
    public static readonly TextParser<char> SqlStringContentChar =
        Span.EqualTo("''")
            .Value('\'')
            .Try()
            .Or(Character.ExceptIn('\''));

    public static readonly TextParser<string> SqlString = Character.EqualTo('\'')
        .IgnoreThen(SqlStringContentChar.Many()).Then(s => Character.EqualTo('\'').Value(new string(s)));

    /// <summary>
    /// Only `\/` is an escape, and it yields `/`; any other backslash is kept as it is, so
    /// `/a\/b\d/` yields `a/b\d`.
    /// </summary>
    public static TextParser<char> RegularExpressionContentChar { get; } = Span.EqualTo("\\/").Value('/').Try()
        .Or(Character.Except('/'));

    public static readonly TextParser<string> RegularExpression = Character.EqualTo('/')
        .IgnoreThen(RegularExpressionContentChar.Many()).Then(chars => Character.EqualTo('/').Value(new string(chars)));

    /// <summary>
    /// `ms` is tried before `m`, with Try, so milliseconds are not read as minutes followed by a
    /// stray `s`.
    /// </summary>
    static readonly TextParser<Unit> TimeUnit = Character.In('d', 'h', 's').Value(Unit.Value)
        .Or(Span.EqualTo("us").Value(Unit.Value).Or(Span.EqualTo("μs").Value(Unit.Value)).Or(Span.EqualTo("ns").Value(Unit.Value)))
        .Or(Span.EqualTo("ms").Value(Unit.Value).Try().Or(Character.EqualTo('m').Value(Unit.Value)));

    /// <summary>
    /// The fraction's span is merged into the span of the whole part, adding the fraction's length
    /// plus one for the dot; for `12.5` that is 2 + 1 + 1 = 4 characters. No sign or exponent is
    /// accepted.
    /// </summary>
    public static readonly TextParser<Superpower.Model.TextSpan> Real = Numerics.Natural.Then<Superpower.Model.TextSpan, Superpower.Model.TextSpan>(n =>
        Character.EqualTo('.')
            .IgnoreThen(Numerics.Natural)
            .OptionalOrDefault()
            .Select(f => f == Superpower.Model.TextSpan.None ? n : new Superpower.Model.TextSpan(n.Source, n.Position, n.Length + f.Length + 1)));

    /// <summary>
    /// This only recognizes a compound duration such as "1h30m".
    /// </summary>
    public static readonly TextParser<Unit> Duration = Numerics.Natural
        .IgnoreThen(TimeUnit)
        .AtLeastOnce()
        .Value(Unit.Value);

    /// <summary>
    /// Uses the same suffixes in the same order as TimeUnit, but each suffix maps to the unit it
    /// names.
    /// </summary>
    static readonly TextParser<TimeUnit> TimeUnitValue = Character.EqualTo('d').Value(Queries.Ast.TimeUnit.Day)
        .Or(Character.EqualTo('h').Value(Queries.Ast.TimeUnit.Hour))
        .Or(Character.EqualTo('s').Value(Queries.Ast.TimeUnit.Second))
        .Or(Span.EqualTo("us").Value(Queries.Ast.TimeUnit.Microsecond).Or(Span.EqualTo("μs").Value(Queries.Ast.TimeUnit.Microsecond)).Or(Span.EqualTo("ns").Value(Queries.Ast.TimeUnit.Nanosecond)))
        .Or(Span.EqualTo("ms").Value(Queries.Ast.TimeUnit.Millisecond).Try().Or(Character.EqualTo('m').Value(Queries.Ast.TimeUnit.Minute)))
        .Named("time unit");

    /// <summary>
    /// Digit runs that do not fit in a long give a parse error rather than an overflow.
    /// </summary>
    public static readonly TextParser<TimeComponent> DurationTimeComponent = Numerics.Natural
        .SelectCatch(i => long.Parse(i.ToStringValue(), CultureInfo.InvariantCulture), "the numeric literal is too large")
        .SelectMany<long, TimeUnit, TimeComponent>(count => TimeUnitValue, (count, unit) => new TimeComponent(unit, count));

    /// <summary>
    /// `1h30m` gives the components Hour 1 and Minute 30, in the order written.
    /// </summary>
    public static readonly TextParser<TimeValue> DurationTimeValue = DurationTimeComponent
        .AtLeastOnce()
        .Select((TimeComponent[] components) => new TimeValue(components));

    /// <summary>
    /// The allowed backslash escapes are `\\`, `\"`, `\n`, `\r` and `\t`; any other character after
    /// a backslash fails with an expected escape sequence.
    /// </summary>
    public static readonly TextParser<string> CaseInsensitiveTextExpression =
        from open in Character.EqualTo('"')
        from chars in Character.ExceptIn('"', '\\')
            .Or(Character.EqualTo('\\')
                .IgnoreThen(
                    Character.EqualTo('\\')
                        .Or(Character.EqualTo('"'))
                        .Or(Character.EqualTo('n').Value('\n'))
                        .Or(Character.EqualTo('r').Value('\r'))
                        .Or(Character.EqualTo('t').Value('\t'))
                        .Named("escape sequence")))
            .Many()
        from close in Character.EqualTo('"')
        select new string(chars);

    /// <summary>
    /// A leading `@` is required and then dropped; the text content follows the same rules.
    /// </summary>
    public static readonly TextParser<string> CaseSensitiveTextExpression = Character.EqualTo('@')
        .IgnoreThen(CaseInsensitiveTextExpression);
}
