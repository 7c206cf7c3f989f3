/*
 * Supplies the character-level Superpower parsers that recognize multi-character lexemes: compound
 * comparison operators, hex integers, quoted strings, slash-delimited regular expressions, reals
 * and durations. DurationTimeValue goes further and turns a duration into a TimeValue of unit and
 * count.
 */
using System.Globalization;
using Flare.Queries.Parser;
using Flare.Util.Parsing;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Flare.Queries.Tokenization
{
    internal static class SqlTokenParsers
    {
        private static readonly TextParser<SqlToken> LessOrEqual = Span.EqualTo("<=").Value(SqlToken.LessThanOrEqual);

        private static readonly TextParser<SqlToken> GreaterOrEqual = Span.EqualTo(">=").Value(SqlToken.GreaterThanOrEqual);

        private static readonly TextParser<SqlToken> NotEqual = Span.EqualTo("<>").Value(SqlToken.NotEqual);

        /// <summary>
        /// LessOrEqual is wrapped in Try so that, on "&lt;&gt;", the '&lt;' it consumed is given
        /// back and NotEqual can still match from the same start.
        /// </summary>
        public static TextParser<SqlToken> CompoundOperator =
            GreaterOrEqual.Or(LessOrEqual.Try().Or(NotEqual));

        public static TextParser<string> HexInteger =
            Span.EqualTo("0x")
                .IgnoreThen(
                    Character.Digit.Or(Character.Matching(ch => (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'), "a-f"))
                        .Named("hex digit")
                        .AtLeastOnce())
                .Select(chrs => new string(chrs));

        /// <summary>
        /// Two single quotes stand for one quote. Any other character except a quote or a line
        /// break is taken as is, so a string cannot span lines.
        /// </summary>
        public static TextParser<char> SqlStringContentChar =
            Span.EqualTo("''").Value('\'').Try().Or(Character.ExceptIn('\'', '\r', '\n'));

        public static TextParser<string> SqlString =
            from quote in Character.EqualTo('\'')
            from chars in SqlStringContentChar.Many()
            from closingQuote in Character.EqualTo('\'')
            select new string(chars);

        /// <summary>
        /// A backslash followed by a slash stands for a slash. Try gives back the backslash when no
        /// slash follows, so it is then read as a plain character.
        /// </summary>
        public static TextParser<char> RegularExpressionContentChar { get; } =
            Span.EqualTo(@"\/").Value('/').Try().Or(Character.Except('/'));

        public static TextParser<Unit> RegularExpression =
            from init in Character.EqualTo('/')
            from contents in RegularExpressionContentChar.Many()
            from end in Character.EqualTo('/')
            select Unit.Value;

        /// <summary>
        /// "ms" is tried before the bare 'm' and wrapped in Try. For "5m", the consumed 'm' is
        /// given back and the last alternative matches.
        /// </summary>
        private static readonly TextParser<Unit> TimeUnit =
            Character.In('d', 'h', 's').Value(Unit.Value)
                .Or(Span.EqualTo("us").Value(Unit.Value))
                .Or(Span.EqualTo("ns").Value(Unit.Value))
                .Or(Span.EqualTo("ms").Value(Unit.Value).Try())
                .Or(Character.EqualTo('m').Value(Unit.Value));
        
        /// <summary>
        /// When a fraction is present, the span is widened from the integer's start by the fraction
        /// length plus one for the dot. For example, "3.25" gives 1 + 2 + 1 = 4 characters.
        /// </summary>
        public static TextParser<TextSpan> Real =
            from n in Numerics.Natural
            from f in Character.EqualTo('.').IgnoreThen(Numerics.Natural).OptionalOrDefault()
            select f == TextSpan.None ? n : new TextSpan(n.Source, n.Position, n.Length + f.Length + 1);

        public static TextParser<Unit> Duration =
            from n in Numerics.Natural
            from t in TimeUnit
            select Unit.Value;

        private static readonly TextParser<Flare.Queries.Parser.TimeUnit> TimeUnitValue =
            Character.EqualTo('d').Value(Flare.Queries.Parser.TimeUnit.Day)
                .Or(Character.EqualTo('h').Value(Flare.Queries.Parser.TimeUnit.Hour))
                .Or(Character.EqualTo('s').Value(Flare.Queries.Parser.TimeUnit.Second))
                .Or(Span.EqualTo("us").Value(Flare.Queries.Parser.TimeUnit.Microsecond))
                .Or(Span.EqualTo("ns").Value(Flare.Queries.Parser.TimeUnit.Nanosecond))
                .Or(Span.EqualTo("ms").Value(Flare.Queries.Parser.TimeUnit.Millisecond).Try())
                .Or(Character.EqualTo('m').Value(Flare.Queries.Parser.TimeUnit.Minute))
                .Named("time unit");
        
        /// <summary>
        /// Parses the digits as a long in the invariant culture and turns overflow into a parse
        /// error. "90m" yields a TimeValue of Minute with count 90.
        /// </summary>
        public static TextParser<TimeValue> DurationTimeValue = 
            from count in Numerics.Natural.SelectCatch(i => long.Parse(i.ToStringValue(), CultureInfo.InvariantCulture), "the numeric literal is too large")
            from unit in TimeUnitValue
            select new TimeValue(unit, count);
    }
}
