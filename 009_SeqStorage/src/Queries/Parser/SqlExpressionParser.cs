/*
 * Builds a Superpower parser that turns the tokens of SqlTokenizer into FilterExpression trees.
 * The grammar is a ladder of static fields ordered by precedence, from Primary atoms through
 * postfix accessors, unary minus, power, multiplicative, additive, comparison, not, and, up to or.
 * Each binary level uses Parse.Chain with MakeCall, so operators within a level group to the left
 * and become FilterCallExpression nodes named after the operator. Rules that recurse into Expr
 * reach it through Parse.Ref because Expr is initialized last and is still null when the earlier
 * fields are built. IsValid tokenizes the text and requires Expr to consume every token.
 */
using System;
using System.Globalization;
using System.Linq;
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries.Tokenization;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Seq.Storage.Queries.Parser
{
    /// <summary>
    /// The expressions of the SQL-style query language, parsed into filter expressions: `=` is
    /// Equal, `and` And, `x like 'a%'` the intermediate _Seq_Like, `x is [not] null` _Seq_Is,
    /// 'text' exact text and /regex/ a regular expression. Durations such as 1h are ticks.
    /// </summary>
    static class SqlExpressionParser
    {
        /// <summary>
        /// One shared tokenizer instance, used only by IsValid.
        /// </summary>
        static readonly SqlTokenizer Tokenizer = new SqlTokenizer();

        /// <summary>
        /// The name produced here becomes the function name of the FilterCallExpression that
        /// MakeCall builds.
        /// </summary>
        static TokenListParser<SqlToken, string> Operator(SqlToken token, string name) =>
            Token.EqualTo(token).Value(name);

        /// <summary>
        /// Only digits and a decimal point are accepted, with invariant culture, so "3.5" gives
        /// 3.5m; a leading minus is handled by Unary as Negate.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Number =
            Token.EqualTo(SqlToken.Number)
                .Select(n => (FilterExpression)new FilterConstantExpression(decimal.Parse(n.ToStringValue(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)));

        /// <summary>
        /// Drops the token's first two characters and reads the rest as hexadecimal; a value beyond
        /// ulong.MaxValue makes ulong.Parse throw OverflowException.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> HexNumber =
            Token.EqualTo(SqlToken.HexNumber)
                .Select(n => (FilterExpression)new FilterConstantExpression((decimal)ulong.Parse(n.ToStringValue().Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)));

        /// <summary>
        /// The duration text is converted by Operators.TimeSpan and wrapped as a constant.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Duration =
            Token.EqualTo(SqlToken.Duration)
                .Select(d => (FilterExpression)new FilterConstantExpression(Operators.TimeSpan(d.ToStringValue())));

        /// <summary>
        /// Apply re-parses the token text with SqlString to get the literal's unescaped content.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> String =
            Token.EqualTo(SqlToken.String)
                .Apply(SqlTokenParsers.SqlString)
                .Select(s => (FilterExpression)new FilterTextExpression(s, FilterTextMatching.Exact));

        static readonly TokenListParser<SqlToken, FilterExpression> RegularExpression =
            Token.EqualTo(SqlToken.RegularExpression)
                .Select(r =>
                {
                    var text = r.ToStringValue();
                    // Strips the delimiting slashes and turns each escaped slash into a plain one,
                    // so /a\/b/ becomes the pattern a/b; other backslashes stay for the regex
                    // engine.
                    return (FilterExpression)new FilterTextExpression(text.Substring(1, text.Length - 2).Replace("\\/", "/"), FilterTextMatching.RegularExpression);
                });

        static readonly TokenListParser<SqlToken, FilterExpression> Literal =
            Token.EqualTo(SqlToken.True).Value((FilterExpression)new FilterConstantExpression(true))
                .Or(Token.EqualTo(SqlToken.False).Value((FilterExpression)new FilterConstantExpression(false)))
                .Or(Token.EqualTo(SqlToken.Null).Value((FilterExpression)new FilterConstantExpression(null)));

        /// <summary>
        /// A bare * inside call parentheses becomes the All wildcard, as in count(*).
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Argument =
            Token.EqualTo(SqlToken.Asterisk).Value((FilterExpression)new FilterWildcardExpression(FilterWildcard.All))
                .Or(Parse.Ref(() => Expr));

        /// <summary>
        /// The argument list may be empty, so name() yields a call with no arguments.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Call =
            from name in Token.EqualTo(SqlToken.Identifier)
            from args in Argument.ManyDelimitedBy(Token.EqualTo(SqlToken.Comma))
                .Between(Token.EqualTo(SqlToken.LParen), Token.EqualTo(SqlToken.RParen))
            select (FilterExpression)new FilterCallExpression(name.ToStringValue(), args);

        static readonly TokenListParser<SqlToken, FilterExpression> Property =
            Token.EqualTo(SqlToken.Identifier).Select(p => (FilterExpression)new FilterPropertyExpression(p.ToStringValue(), false))
                .Or(Token.EqualTo(SqlToken.BuiltInIdentifier).Select(p => (FilterExpression)new FilterPropertyExpression(p.ToStringValue().Substring(1), true)));

        /// <summary>
        /// Alternatives are tried in order. Call is wrapped in Try because it shares its leading
        /// Identifier with Property, so a name with no following '(' backtracks and is read as a
        /// property. Named("expression") labels parse errors.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Primary =
            Parse.Ref(() => Expr).Between(Token.EqualTo(SqlToken.LParen), Token.EqualTo(SqlToken.RParen))
                .Or(Number)
                .Or(HexNumber)
                .Or(Duration)
                .Or(String)
                .Or(RegularExpression)
                .Or(Literal)
                .Or(Call.Try())
                .Or(Property)
                .Named("expression");

        /// <summary>
        /// Inside brackets, ? is the Any wildcard, * is the All wildcard, and anything else is a
        /// full expression.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Index =
            Token.EqualTo(SqlToken.QuestionMark).Value((FilterExpression)new FilterWildcardExpression(FilterWildcard.Any))
                .Or(Token.EqualTo(SqlToken.Asterisk).Value((FilterExpression)new FilterWildcardExpression(FilterWildcard.All)))
                .Or(Parse.Ref(() => Expr));

        /// <summary>
        /// Each accessor is returned as a function that waits for its receiver: .name wraps it as a
        /// subproperty, and [i] wraps it in an ElementAt call.
        /// </summary>
        static readonly TokenListParser<SqlToken, Func<FilterExpression, FilterExpression>> Accessor =
            Token.EqualTo(SqlToken.Period).IgnoreThen(Token.EqualTo(SqlToken.Identifier))
                .Select(name => (Func<FilterExpression, FilterExpression>)(r => new FilterSubpropertyExpression(name.ToStringValue(), r)))
                .Or(Index.Between(Token.EqualTo(SqlToken.LBracket), Token.EqualTo(SqlToken.RBracket))
                    .Select(index => (Func<FilterExpression, FilterExpression>)(r => new FilterCallExpression("ElementAt", r, index))));

        /// <summary>
        /// Accessors apply left to right, so a.b[0] becomes ElementAt(subproperty b of a, 0).
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Postfix =
            from primary in Primary
            from accessors in Accessor.Many()
            select accessors.Aggregate(primary, (r, a) => a(r));

        /// <summary>
        /// Minus recurses into itself, so --x is Negate(Negate(x)). Because it sits below Power,
        /// -2^2 parses as Power(Negate(2), 2).
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Unary =
            Token.EqualTo(SqlToken.Minus).IgnoreThen(Parse.Ref(() => Unary)).Select(x => (FilterExpression)new FilterCallExpression("Negate", x))
                .Or(Postfix);

        /// <summary>
        /// Chain groups to the left, so 2^3^2 becomes Power(Power(2, 3), 2).
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Power =
            Parse.Chain(Operator(SqlToken.Caret, "Power"), Unary, MakeCall);

        static readonly TokenListParser<SqlToken, FilterExpression> Multiplicative =
            Parse.Chain(Operator(SqlToken.Asterisk, "Multiply").Or(Operator(SqlToken.ForwardSlash, "Divide")).Or(Operator(SqlToken.Percent, "Modulo")), Power, MakeCall);

        static readonly TokenListParser<SqlToken, FilterExpression> Additive =
            Parse.Chain(Operator(SqlToken.Plus, "Add").Or(Operator(SqlToken.Minus, "Subtract")), Multiplicative, MakeCall);

        /// <summary>
        /// "not like" is matched as two tokens, Not followed by Like.
        /// </summary>
        static readonly TokenListParser<SqlToken, string> ComparisonOperator =
            Operator(SqlToken.Equal, "Equal")
                .Or(Operator(SqlToken.NotEqual, "NotEqual"))
                .Or(Operator(SqlToken.LessThan, "LessThan"))
                .Or(Operator(SqlToken.LessThanOrEqual, "LessThanOrEqual"))
                .Or(Operator(SqlToken.GreaterThan, "GreaterThan"))
                .Or(Operator(SqlToken.GreaterThanOrEqual, "GreaterThanOrEqual"))
                .Or(Operator(SqlToken.Like, "_Seq_Like"))
                .Or(Token.EqualTo(SqlToken.Not).IgnoreThen(Token.EqualTo(SqlToken.Like)).Value("_Seq_NotLike"));

        /// <summary>
        /// Yields a function still waiting for its left operand. "x is null" becomes _Seq_Is(x,
        /// null), and "x is not null" becomes _Seq_Is(x, Not(null)).
        /// </summary>
        static readonly TokenListParser<SqlToken, Func<FilterExpression, FilterExpression>> ComparisonRest =
            (from op in ComparisonOperator
             from rhs in Additive
             select (Func<FilterExpression, FilterExpression>)(lhs => new FilterCallExpression(op, lhs, rhs)))
            .Or(from _ in Token.EqualTo(SqlToken.Is)
                from not in Token.EqualTo(SqlToken.Not).Value(true).OptionalOrDefault(false)
                from __ in Token.EqualTo(SqlToken.Null)
                select (Func<FilterExpression, FilterExpression>)(lhs => new FilterCallExpression("_Seq_Is", lhs,
                    not ? new FilterCallExpression("Not", new FilterConstantExpression(null)) : (FilterExpression)new FilterConstantExpression(null))));

        /// <summary>
        /// At most one comparison is taken, so in a = b = c the second "= c" is left unconsumed,
        /// and IsValid then reports false.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Comparison =
            from lhs in Additive
            from rest in ComparisonRest.OptionalOrDefault()
            select rest == null ? lhs : rest(lhs);

        /// <summary>
        /// Not sits above Comparison, so "not a = b" becomes Not(Equal(a, b)); it recurses, so "not
        /// not a" nests twice.
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Negation =
            Token.EqualTo(SqlToken.Not).IgnoreThen(Parse.Ref(() => Negation)).Select(x => (FilterExpression)new FilterCallExpression("Not", x))
                .Or(Comparison);

        /// <summary>
        /// And binds tighter than or, so a or b and c becomes Or(a, And(b, c)).
        /// </summary>
        static readonly TokenListParser<SqlToken, FilterExpression> Conjunction =
            Parse.Chain(Operator(SqlToken.And, "And"), Negation, MakeCall);

        public static readonly TokenListParser<SqlToken, FilterExpression> Expr =
            Parse.Chain(Operator(SqlToken.Or, "Or"), Conjunction, MakeCall);

        static FilterExpression MakeCall(string op, FilterExpression lhs, FilterExpression rhs)
        {
            return new FilterCallExpression(op, lhs, rhs);
        }

        /// <summary>
        /// A null argument throws. A tokenization error or any leftover tokens give false.
        /// </summary>
        public static bool IsValid(string expression)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));
            var tokens = Tokenizer.TryTokenize(expression);
            // AtEnd makes the parse fail unless every token was consumed.
            return tokens.HasValue && Expr.AtEnd().TryParse(tokens.Value).HasValue;
        }
    }
}
