/*
 * Defines the token kinds of the SQL-style query language and the character-level Superpower
 * parsers that recognise their harder forms. Superpower shows the Token attributes in parse
 * errors. SqlKeyword pairs keyword text with its token kind. The parsers cover two-character
 * comparison operators, hexadecimal integers, quoted strings, slash-delimited regular expressions,
 * decimal numbers and durations. Several of them use Try so a failed longer match rewinds and lets
 * a shorter alternative start again from the same character.
 */
using System;
using System.Globalization;
using Seq.Storage.Util.Parsing;
using Superpower;
using Superpower.Display;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Storage.Queries.Tokenization
{
    /// <summary>
    /// Superpower shows the Token attributes in parse errors: Example as the literal text, Category
    /// as the kind of token.
    /// </summary>
    enum SqlToken
    {
        None,
        Unsupported,
        Identifier,
        [Token(Category = "built-in identifier")]
        BuiltInIdentifier,
        [Token(Category = "string")]
        String,
        [Token(Category = "regular expression")]
        RegularExpression,
        [Token(Category = "number")]
        Number,
        [Token(Category = "hexadecimal number")]
        HexNumber,
        [Token(Category = "duration")]
        Duration,
        [Token(Example = ",")]
        Comma,
        [Token(Example = ".")]
        Period,
        [Token(Example = "(")]
        LParen,
        [Token(Example = ")")]
        RParen,
        [Token(Example = "[")]
        LBracket,
        [Token(Example = "]")]
        RBracket,
        [Token(Example = "?")]
        QuestionMark,
        [Token(Category = "operator", Example = "+")]
        Plus,
        [Token(Category = "operator", Example = "-")]
        Minus,
        [Token(Category = "operator", Example = "*")]
        Asterisk,
        [Token(Category = "operator", Example = "/")]
        ForwardSlash,
        [Token(Category = "operator", Example = "%")]
        Percent,
        [Token(Category = "operator", Example = "^")]
        Caret,
        [Token(Category = "operator", Example = "<")]
        LessThan,
        [Token(Category = "operator", Example = "<=")]
        LessThanOrEqual,
        [Token(Category = "operator", Example = ">")]
        GreaterThan,
        [Token(Category = "operator", Example = ">=")]
        GreaterThanOrEqual,
        [Token(Category = "operator", Example = "=")]
        Equal,
        [Token(Category = "operator", Example = "<>")]
        NotEqual,
        [Token(Category = "keyword", Example = "and")]
        And,
        [Token(Category = "keyword", Example = "as")]
        As,
        [Token(Category = "keyword", Example = "asc")]
        Asc,
        [Token(Category = "keyword", Example = "by")]
        By,
        [Token(Category = "keyword", Example = "desc")]
        Desc,
        [Token(Category = "keyword", Example = "false")]
        False,
        [Token(Category = "keyword", Example = "for")]
        For,
        [Token(Category = "keyword", Example = "from")]
        From,
        [Token(Category = "keyword", Example = "group")]
        Group,
        [Token(Category = "keyword", Example = "having")]
        Having,
        [Token(Category = "keyword", Example = "in")]
        In,
        [Token(Category = "keyword", Example = "is")]
        Is,
        [Token(Category = "keyword", Example = "like")]
        Like,
        [Token(Category = "keyword", Example = "limit")]
        Limit,
        [Token(Category = "keyword", Example = "not")]
        Not,
        [Token(Category = "keyword", Example = "null")]
        Null,
        [Token(Category = "keyword", Example = "or")]
        Or,
        [Token(Category = "keyword", Example = "order")]
        Order,
        [Token(Category = "keyword", Example = "refresh")]
        Refresh,
        [Token(Category = "keyword", Example = "select")]
        Select,
        [Token(Category = "keyword", Example = "true")]
        True,
        [Token(Category = "keyword", Example = "where")]
        Where
    }

    /// <summary>
    /// Pairs a keyword's text with its token kind. The text must not be null.
    /// </summary>
    struct SqlKeyword
    {
        public string Text { get; }
        public SqlToken Token { get; }

        public SqlKeyword(string text, SqlToken token)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            Text = text;
            Token = token;
        }
    }

    static class SqlTokenParsers
    {

        static readonly TextParser<SqlToken> LessOrEqual = Span.EqualTo("<=").Value(SqlToken.LessThanOrEqual);
        static readonly TextParser<SqlToken> GreaterOrEqual = Span.EqualTo(">=").Value(SqlToken.GreaterThanOrEqual);
        static readonly TextParser<SqlToken> NotEqual = Span.EqualTo("<>").Value(SqlToken.NotEqual);

        /// <summary>
        /// Recognises only the two-character forms. For "&lt;&gt;", LessOrEqual reads '&lt;' and
        /// then fails on '&gt;'. Try rewinds it, so NotEqual can match from the same '&lt;'.
        /// </summary>
        public static TextParser<SqlToken> CompoundOperator =
            GreaterOrEqual.Or(LessOrEqual.Try().Or(NotEqual));

        /// <summary>
        /// Requires the "0x" prefix and at least one hex digit in either case, and returns only the
        /// digits: "0x1F" yields "1F".
        /// </summary>
        public static TextParser<string> HexInteger =
            from _ in Span.EqualTo("0x")
            from chrs in Character.Digit.Or(Character.Matching(ch => (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'), "a-f")).Named("hex digit").AtLeastOnce()
            select new string(chrs);

        /// <summary>
        /// A doubled quote is read as one quote character. Try rewinds on a lone quote, which
        /// ExceptIn then rejects, so the enclosing Many stops at the closing quote. Carriage
        /// returns and line feeds are rejected, so a string cannot span lines.
        /// </summary>
        public static TextParser<char> SqlStringContentChar =
            Span.EqualTo("''").Value('\'').Try().Or(Character.ExceptIn('\'', '\r', '\n'));

        /// <summary>
        /// Returns the unescaped content without the enclosing quotes: 'it''s' yields it's.
        /// </summary>
        public static TextParser<string> SqlString =
            from open in Character.EqualTo('\'')
            from s in SqlStringContentChar.Many()
            from close in Character.EqualTo('\'')
            select new string(s);

        /// <summary>
        /// An escaped slash "\/" becomes '/'. A backslash before any other character fails the
        /// escape, is rewound by Try, and is then kept as an ordinary character. Unlike strings,
        /// newlines are allowed.
        /// </summary>
        public static TextParser<char> RegularExpressionContentChar { get; } =
            Span.EqualTo("\\/").Value('/').Try().Or(Character.Except('/'));

        /// <summary>
        /// Only finds where the expression ends; the content is not returned.
        /// </summary>
        public static TextParser<Unit> RegularExpression =
            from open in Character.EqualTo('/')
            from s in RegularExpressionContentChar.Many()
            from close in Character.EqualTo('/')
            select Unit.Value;

        /// <summary>
        /// Order matters: "ms" is tried before 'm' and wrapped in Try. For "5ms" it matches
        /// milliseconds. For "5m", "ms" fails at the end of input and rewinds, so 'm' matches.
        /// </summary>
        static readonly TextParser<Unit> TimeUnit =
            Character.In('d', 'h', 's').Value(Unit.Value)
                .Or(Span.EqualTo("us").Value(Unit.Value))
                .Or(Span.EqualTo("ns").Value(Unit.Value))
                .Or(Span.EqualTo("ms").Value(Unit.Value).Try())
                .Or(Character.EqualTo('m').Value(Unit.Value));

        // No explicit sign supported.
        public static TextParser<TextSpan> Real =
            Numerics.Integer.Then(n =>
                from f in Character.EqualTo('.').IgnoreThen(Numerics.Integer).OptionalOrDefault()
                select f == TextSpan.None ? n : new TextSpan(n.Source, n.Position, n.Length + f.Length + 1));

        /// <summary>
        /// Checks only that an integer is followed by a time unit, as TimeUnit does, without
        /// producing a value.
        /// </summary>
        public static TextParser<Unit> Duration = Numerics.Integer.IgnoreThen(TimeUnit);

        /// <summary>
        /// Mirrors TimeUnit's alternatives and order, but yields the unit. Named gives errors the
        /// label "time unit".
        /// </summary>
        static readonly TextParser<Parser.TimeUnit> TimeUnitValue =
            Character.EqualTo('d').Value(Parser.TimeUnit.Day)
                .Or(Character.EqualTo('h').Value(Parser.TimeUnit.Hour))
                .Or(Character.EqualTo('s').Value(Parser.TimeUnit.Second))
                .Or(Span.EqualTo("us").Value(Parser.TimeUnit.Microsecond))
                .Or(Span.EqualTo("ns").Value(Parser.TimeUnit.Nanosecond))
                .Or(Span.EqualTo("ms").Value(Parser.TimeUnit.Millisecond).Try())
                .Or(Character.EqualTo('m').Value(Parser.TimeUnit.Minute))
                .Named("time unit");

        /// <summary>
        /// SelectCatch turns a long.Parse failure, such as an integer that does not fit in a long,
        /// into a parse error with the given message. "30s" yields a TimeValue of Second with count
        /// 30.
        /// </summary>
        public static TextParser<Parser.TimeValue> DurationTimeValue =
            from count in Numerics.Integer.SelectCatch(i => long.Parse(i.ToStringValue(), CultureInfo.InvariantCulture), "the numeric literal is too large")
            from unit in TimeUnitValue
            select new Parser.TimeValue(unit, count);
    }
}
