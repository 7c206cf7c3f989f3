/*
 * Builds the filter language parser from Sprache combinators, one field per precedence level from
 * loosest to tightest: Or, And, comparison, additive, multiplicative, unary prefix, postfix
 * accessor and primary. Each binary level chains the next tighter one through PX.XChainOperator
 * and MakeCall, so each infix operator becomes a two-operand FilterCallExpression named after the
 * operator rather than its symbol. Static fields initialise in written order, so references to
 * Expr and Unary go through Parse.Ref and are read only at parse time. Root demands the whole
 * input.
 */
using System;
using System.Globalization;
using System.Linq;
using Seq.Storage.Util.Parsing;
using Sprache;

namespace Seq.Storage.Filters.Expressions
{
    /// <summary>
    /// The strict filter syntax: `Level == "error" &amp;&amp; Contains(@Message, "x")`. Text in
    /// double quotes matches without regard to case, @"text" exactly, and /regex/ or /regex/i as a
    /// pattern; $1A2B3C4D is an event type. Function calls such as Equal(A, 1) stand for the
    /// operators, so every expression's ToString parses again.
    /// </summary>
    static class FilterExpressionParser
    {
        static Parser<string> Operator(string symbol, string name)
        {
            // Token skips whitespace around the symbol, and the result is the operator name: "=="
            // gives Equal.
            return Parse.String(symbol).Token().Return(name);
        }

        static Parser<string> Word(string word, string name)
        {
            // Keywords match in any case but not when a letter, digit or underscore follows, so
            // "andy" is never read as the keyword and.
            return Parse.IgnoreCase(word).Then(_ => Parse.LetterOrDigit.Or(Parse.Char('_')).Not()).Token().Return(name);
        }

        static readonly Parser<string> Identifier =
            from first in Parse.Letter.Or(Parse.Char('_'))
            from rest in Parse.LetterOrDigit.Or(Parse.Char('_')).Many().Text()
            select first + rest;

        /// <summary>
        /// The digits are converted under the invariant culture. A leading minus is taken by Unary
        /// as Negate, so -1 becomes Negate(1).
        /// </summary>
        static readonly Parser<FilterExpression> Number =
            Parse.Decimal.Select(n => (FilterExpression)new FilterConstantExpression(decimal.Parse(n, CultureInfo.InvariantCulture))).Named("number");

        /// <summary>
        /// Only the escapes \", \\, \r and \n are decoded. A backslash followed by anything else
        /// matches nothing here, so that string fails to parse.
        /// </summary>
        static readonly Parser<char> StringContentChar =
            Parse.String("\\\"").Return('"')
                .Or(Parse.String("\\\\").Return('\\'))
                .Or(Parse.String("\\r").Return('\r'))
                .Or(Parse.String("\\n").Return('\n'))
                .Or(Parse.CharExcept("\"\\"));

        static readonly Parser<FilterExpression> Text =
            from sensitive in Parse.Char('@').Optional()
            from open in Parse.Char('"')
            from content in StringContentChar.Many().Text()
            from close in Parse.Char('"')
            select (FilterExpression)new FilterTextExpression(content, sensitive.IsDefined ? FilterTextMatching.Sensitive : FilterTextMatching.Simple);

        /// <summary>
        /// Only \/ is unescaped inside the slashes; other backslashes stay in the pattern. A
        /// trailing i counts as the flag only when no letter or digit follows it.
        /// </summary>
        static readonly Parser<FilterExpression> RegularExpression =
            from open in Parse.Char('/')
            from content in Parse.String("\\/").Return('/').Or(Parse.CharExcept('/')).Many().Text()
            from close in Parse.Char('/')
            from insensitive in Parse.Char('i').Then(_ => Parse.LetterOrDigit.Not()).Optional()
            select (FilterExpression)new FilterTextExpression(content, insensitive.IsDefined ? FilterTextMatching.RegularExpressionInsensitive : FilterTextMatching.RegularExpression);

        /// <summary>
        /// Hex digits in either case are read as a uint. A value above FFFFFFFF makes uint.Parse
        /// throw an OverflowException out of the parse.
        /// </summary>
        static readonly Parser<FilterExpression> Hash =
            from dollar in Parse.Char('$')
            from digits in Parse.Chars("0123456789abcdefABCDEF").AtLeastOnce().Text()
            select (FilterExpression)new FilterHashExpression(uint.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture));

        static readonly Parser<FilterExpression> Literal =
            Word("true", "true").Return((FilterExpression)new FilterConstantExpression(true))
                .Or(Word("false", "false").Return((FilterExpression)new FilterConstantExpression(false)))
                .Or(Word("null", "null").Return((FilterExpression)new FilterConstantExpression(null)));

        /// <summary>
        /// Arguments are full expressions separated by commas, and F() gives a call with no
        /// operands.
        /// </summary>
        static readonly Parser<FilterExpression> Call =
            from name in Identifier
            from open in Parse.Char('(').Token()
            from args in Parse.Ref(() => Expr).DelimitedBy(Parse.Char(',').Token()).Optional()
            from close in Parse.Char(')').Token()
            select (FilterExpression)new FilterCallExpression(name, args.GetOrElse(Enumerable.Empty<FilterExpression>()).ToArray());

        static readonly Parser<FilterExpression> Property =
            (from at in Parse.Char('@')
             from name in Identifier
             select (FilterExpression)new FilterPropertyExpression(name, true))
            .Or(Identifier.Select(name => (FilterExpression)new FilterPropertyExpression(name, false)));

        /// <summary>
        /// Literal comes before Property, so true, false and null aren't read as property names.
        /// Call comes before Property, so a name followed by "(" is a call.
        /// </summary>
        static readonly Parser<FilterExpression> Primary =
            Parse.Ref(() => Expr).Contained(Parse.Char('(').Token(), Parse.Char(')').Token())
                .Or(Number)
                .Or(Text)
                .Or(RegularExpression)
                .Or(Hash)
                .Or(Literal)
                .Or(Call.Backtrack())
                .Or(Property)
                .Token()
                .Named("expression");

        /// <summary>
        /// Within brackets, ? and * become wildcards; anything else is parsed as an index
        /// expression.
        /// </summary>
        static readonly Parser<FilterExpression> Index =
            Parse.Char('?').Token().Return((FilterExpression)new FilterWildcardExpression(FilterWildcard.Any))
                .Or(Parse.Char('*').Token().Return((FilterExpression)new FilterWildcardExpression(FilterWildcard.All)))
                .Or(Parse.Ref(() => Expr));

        /// <summary>
        /// Each accessor is parsed into a function that waits for its receiver, which Postfix
        /// supplies.
        /// </summary>
        static readonly Parser<Func<FilterExpression, FilterExpression>> Accessor =
            (from dot in Parse.Char('.')
             from name in Identifier
             select (Func<FilterExpression, FilterExpression>)(r => new FilterSubpropertyExpression(name, r)))
            .Or(from index in Index.Contained(Parse.Char('[').Token(), Parse.Char(']').Token())
                select (Func<FilterExpression, FilterExpression>)(r => new FilterCallExpression("ElementAt", r, index)));

        /// <summary>
        /// Accessors fold left to right: Items[0].Name becomes Subproperty(Name, ElementAt(Items,
        /// 0)).
        /// </summary>
        static readonly Parser<FilterExpression> Postfix =
            from primary in Primary
            from accessors in Accessor.Many()
            select accessors.Aggregate(primary, (r, a) => a(r));

        /// <summary>
        /// Prefix operators recurse through Unary, so !!A is Not(Not(A)). They bind looser than
        /// accessors, so -A.B negates A.B.
        /// </summary>
        static readonly Parser<FilterExpression> Unary =
            (from op in Operator("!", "Not").Or(Word("not", "Not")).Or(Operator("-", "Negate"))
             from operand in Parse.Ref(() => Unary)
             select (FilterExpression)new FilterCallExpression(op, operand))
            .Or(Postfix);

        static readonly Parser<FilterExpression> Multiplicative =
            PX.XChainOperator(Operator("*", "Multiply").Or(Operator("/", "Divide")).Or(Operator("%", "Modulo")), Unary, MakeCall);

        static readonly Parser<FilterExpression> Additive =
            PX.XChainOperator(Operator("+", "Add").Or(Operator("-", "Subtract")), Multiplicative, MakeCall);

        /// <summary>
        /// &lt;= and &gt;= are tried before &lt; and &gt;, so the longer symbol wins instead of
        /// leaving a stray =.
        /// </summary>
        static readonly Parser<FilterExpression> Comparison =
            PX.XChainOperator(
                Operator("==", "Equal").Or(Operator("!=", "NotEqual"))
                    .Or(Operator("<=", "LessThanOrEqual")).Or(Operator("<", "LessThan"))
                    .Or(Operator(">=", "GreaterThanOrEqual")).Or(Operator(">", "GreaterThan")),
                Additive, MakeCall);

        static readonly Parser<FilterExpression> Conjunction =
            PX.XChainOperator(Operator("&&", "And").Or(Word("and", "And")), Comparison, MakeCall);

        /// <summary>
        /// And sits one level tighter than Or, so a || b &amp;&amp; c parses as Or(a, And(b, c)).
        /// </summary>
        static readonly Parser<FilterExpression> Expr =
            PX.XChainOperator(Operator("||", "Or").Or(Word("or", "Or")), Conjunction, MakeCall);

        /// <summary>
        /// End makes leftover input a failure rather than ignoring it.
        /// </summary>
        static readonly Parser<FilterExpression> Root = Expr.End();

        static FilterExpression MakeCall(string op, FilterExpression lhs, FilterExpression rhs)
        {
            return new FilterCallExpression(op, lhs, rhs);
        }

        public static IResult<FilterExpression> TryParse(string filterExpression)
        {
            // Only null throws here; an empty string just fails to parse.
            if (filterExpression == null) throw new ArgumentNullException(nameof(filterExpression));
            return Root.TryParse(filterExpression);
        }

        /// <summary>
        /// Throws a Sprache ParseException when the text is not a strict filter.
        /// </summary>
        public static FilterExpression ParseExact(string filterExpression)
        {
            var parsed = TryParse(filterExpression);
            if (!parsed.WasSuccessful)
                throw new ParseException(parsed.FormatErrorMessage());
            return parsed.Value;
        }
    }
}
