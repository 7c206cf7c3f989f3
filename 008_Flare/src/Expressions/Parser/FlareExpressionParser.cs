/*
 * Turns filter text into an expression tree in two steps: a tokenizer produces tokens, and a tower
 * of Superpower token-list parsers, each built on the next tighter level, assembles
 * FlareExpression nodes. Infix operators become two-operand FlareCallExpression nodes named by
 * their runtime operator names and folded left to right, so a or b or c becomes Or(Or(a, b), c).
 * Parsers that refer back to the whole grammar go through Parse.Ref, because static fields are
 * initialized in textual order and Expr is assigned near the end. One entry point throws on bad
 * input; the other reports the error as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Flare.Expressions.Ast;
using Flare.Expressions.Tokenization;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;

namespace Flare.Expressions.Parser;

/// <summary>
/// Parses the filter expression language into a <see cref="FlareExpression"/>. Operators bind,
/// from loosest to tightest: `or`, `and`, `not`, comparisons (with an optional `ci`), `+ -`,
/// `* / %`, `^`, unary minus, then indexers and member access.
/// </summary>
public static class FlareExpressionParser
{
    /// <summary>
    /// Throws <see cref="ParseException"/> when the text is not a well-formed filter.
    /// </summary>
    public static FlareExpression ParseExactFilter(string filter)
    {
        if (filter == null) throw new ArgumentNullException(nameof(filter));

        // Both this method and TryParseFilter use the filter token set, so the same text tokenizes
        // the same way in each.
        var tokens = new FlareTokenizer(TokenSet.Filter).Tokenize(filter);
        return Filter.Parse(tokens);
    }

    /// <summary>
    /// Returns false with the tokenizer's or parser's message when the text is not a well-formed
    /// filter.
    /// </summary>
    public static bool TryParseFilter(string filter, out FlareExpression? expression, out string? error)
    {
        if (filter == null) throw new ArgumentNullException(nameof(filter));

        // TryTokenize reports failure through its result instead of throwing, so a lexical error
        // ends in the same false return as a grammar error.
        var tokens = new FlareTokenizer(TokenSet.Filter).TryTokenize(filter);
        if (!tokens.HasValue)
        {
            expression = null;
            // The failed result's ToString gives the failure message, which becomes the caller's
            // error text.
            error = tokens.ToString();
            return false;
        }

        // Parsing can still fail after tokenizing succeeds, for example on a missing closing
        // parenthesis; that error is reported the same way.
        var result = Filter.TryParse(tokens.Value);
        if (!result.HasValue)
        {
            expression = null;
            error = result.ToString();
            return false;
        }

        expression = result.Value;
        error = null;
        return true;
    }

    static TokenListParser<FlareExpressionToken, Token<FlareExpressionToken>> Tok(FlareExpressionToken kind) => Token.EqualTo(kind);

    /// <summary>
    /// Matches one token of the given kind and yields the runtime operator name in its place, ready
    /// for MakeBinary.
    /// </summary>
    static TokenListParser<FlareExpressionToken, string> Operator(FlareExpressionToken kind, string operatorName) =>
        Tok(kind).Value(operatorName);

    /// <summary>
    /// Consumes a trailing ci when one is present; otherwise it yields false and consumes nothing.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, bool> CaseInsensitive =
        Tok(FlareExpressionToken.CI).Value(true).OptionalOrDefault(false);

    /// <summary>
    /// Only a decimal point is allowed, so a leading minus is left to Unary, which wraps the number
    /// in Negate. The token text is kept as the literal, so 1.50 formats back as 1.50.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Number =
        Tok(FlareExpressionToken.Number).Select(t => (FlareExpression)new FlareConstantExpression(
            decimal.Parse(t.ToStringValue(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture), t.ToStringValue()));

    /// <summary>
    /// Skips the token's first two characters before reading hex digits, so digits FF give 255; a
    /// value past ulong's range throws OverflowException while parsing.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> HexNumber =
        Tok(FlareExpressionToken.HexNumber).Select(t => (FlareExpression)new FlareConstantExpression(
            (decimal)ulong.Parse(t.ToStringValue().Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture), t.ToStringValue()));

    /// <summary>
    /// The SqlString parser unescapes the quoted token, and the constant is built from that value
    /// alone, without the token text passed to number constants.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> String =
        Tok(FlareExpressionToken.String).Apply(FlareExpressionTokenParsers.SqlString)
            .Select(s => (FlareExpression)new FlareConstantExpression(s));

    static readonly TokenListParser<FlareExpressionToken, FlareExpression> RegularExpression =
        Tok(FlareExpressionToken.RegularExpression).Apply(FlareExpressionTokenParsers.RegularExpression)
            .Select(re => (FlareExpression)new FlareTextExpression(re, FlareTextMatching.RegularExpression));

    /// <summary>
    /// An ordinary fragment matches ignoring case; a case-sensitive fragment containing any
    /// whitespace matches as a phrase, and one without whitespace as a single term.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Text =
        Tok(FlareExpressionToken.TextFragment).Apply(FlareExpressionTokenParsers.CaseInsensitiveTextExpression)
            .Select(text => (FlareExpression)new FlareTextExpression(text, FlareTextMatching.Insensitive))
        .Or(Tok(FlareExpressionToken.DeprecatedCaseSensitiveTextFragment).Apply(FlareExpressionTokenParsers.CaseSensitiveTextExpression)
            .Select(text => (FlareExpression)new FlareTextExpression(text,
                text.Any(char.IsWhiteSpace) ? FlareTextMatching.ExactPhrase : FlareTextMatching.ExactTerm)));

    /// <summary>
    /// Alternatives are tried in order, so ms, us and ns are taken before m and s: 5ms is five
    /// milliseconds, not five minutes followed by a stray s.
    /// </summary>
    static readonly Regex DurationComponent = new(@"(\d+)(ms|us|μs|ns|d|h|m|s)", RegexOptions.CultureInvariant);

    /// <summary>
    /// A duration such as <c>1h30m</c> is a number of 100-nanosecond ticks.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Duration =
        Tok(FlareExpressionToken.Duration).Select(t =>
        {
            var text = t.ToStringValue();
            // Each number-unit pair is multiplied by the ticks in its unit, and the pairs are
            // summed: 1h30m gives 1 × 36,000,000,000 + 30 × 600,000,000 = 54,000,000,000 ticks. A
            // microsecond is 10 ticks, and a nanosecond, the only unit left for the default arm,
            // is 0.01 tick.
            var ticks = DurationComponent.Matches(text).Sum(m => decimal.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * m.Groups[2].Value switch
            {
                "d" => TimeSpan.TicksPerDay,
                "h" => TimeSpan.TicksPerHour,
                "m" => TimeSpan.TicksPerMinute,
                "s" => TimeSpan.TicksPerSecond,
                "ms" => TimeSpan.TicksPerMillisecond,
                "us" or "μs" => 10m,
                _ => 0.01m
            });
            // The token text stays as the literal, so the duration formats back as it was written.
            return (FlareExpression)new FlareConstantExpression(ticks, text);
        });

    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Literal =
        Tok(FlareExpressionToken.True).Value((FlareExpression)new FlareConstantExpression(true))
            .Or(Tok(FlareExpressionToken.False).Value((FlareExpression)new FlareConstantExpression(false)))
            .Or(Tok(FlareExpressionToken.Null).Value((FlareExpression)new FlareConstantExpression(null)));

    /// <summary>
    /// Drops the token's first character, so the stored name lacks the built-in marker; both
    /// formatters put an '@' back in front of built-ins.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> BuiltIn =
        Tok(FlareExpressionToken.BuiltInIdentifier).Select(t => (FlareExpression)new FlarePropertyExpression(t.ToStringValue().Substring(1), isBuiltIn: true));

    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Variable =
        Tok(FlareExpressionToken.Variable).Select(t => (FlareExpression)new FlareVariableExpression(t.ToStringValue()));

    /// <summary>
    /// An argument may be <c>*</c>, as in <c>count(*)</c>.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression[]> Arguments =
        Tok(FlareExpressionToken.Asterisk).Value((FlareExpression)new FlareWildcardExpression(FlareExpressionWildcard.Every))
            .Or(Parse.Ref(() => Expr!))
            .ManyDelimitedBy(Tok(FlareExpressionToken.Comma))
            .Between(Tok(FlareExpressionToken.LParen), Tok(FlareExpressionToken.RParen));

    /// <summary>
    /// A name followed by arguments is a function call, and otherwise a property of the event.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> PropertyOrCall =
        from name in Tok(FlareExpressionToken.Identifier)
        from arguments in Arguments.Then(args => CaseInsensitive.Select(ci => (args, ci))).OptionalOrDefault((null!, false))
        select arguments.args == null
            ? (FlareExpression)new FlarePropertyExpression(name.ToStringValue())
            : new FlareCallExpression(arguments.ci, name.ToStringValue(), arguments.args);

    /// <summary>
    /// Bars enclose zero or more comma-separated parameter names. The body is a full Expr, so |x| x
    /// &gt; 1 and y takes everything that follows as its body.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Lambda =
        from parameters in Tok(FlareExpressionToken.Identifier)
            .Select(t => new FlareParameterExpression(t.ToStringValue()))
            .ManyDelimitedBy(Tok(FlareExpressionToken.Comma))
            .Between(Tok(FlareExpressionToken.Bar), Tok(FlareExpressionToken.Bar))
        from body in Parse.Ref(() => Expr!)
        select (FlareExpression)new FlareLambdaExpression(parameters, body);

    /// <summary>
    /// Elements are full expressions separated by commas; [] gives an empty array.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Array =
        Parse.Ref(() => Expr!).ManyDelimitedBy(Tok(FlareExpressionToken.Comma))
            .Between(Tok(FlareExpressionToken.LBracket), Tok(FlareExpressionToken.RBracket))
            .Select(elements => (FlareExpression)new FlareArrayExpression(elements));

    /// <summary>
    /// A key is either a bare identifier stored as a string constant or a quoted string, so {a: 1}
    /// and {'a': 1} produce the same key value.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, KeyValuePair<FlareExpression, FlareExpression>> Member =
        from key in Tok(FlareExpressionToken.Identifier).Select(t => (FlareExpression)new FlareConstantExpression(t.ToStringValue())).Or(String)
        from colon in Tok(FlareExpressionToken.Colon)
        from value in Parse.Ref(() => Expr!)
        select new KeyValuePair<FlareExpression, FlareExpression>(key, value);

    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Object =
        Member.ManyDelimitedBy(Tok(FlareExpressionToken.Comma))
            .Between(Tok(FlareExpressionToken.LBrace), Tok(FlareExpressionToken.RBrace))
            .Select(members => (FlareExpression)new FlareObjectExpression(members));

    /// <summary>
    /// if c then x else y becomes _Seq_IfThenElse(c, x, y); the else branch is required.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Conditional =
        from @if in Tok(FlareExpressionToken.If)
        from condition in Parse.Ref(() => Expr!)
        from then in Tok(FlareExpressionToken.Then)
        from consequent in Parse.Ref(() => Expr!)
        from @else in Tok(FlareExpressionToken.Else)
        from alternative in Parse.Ref(() => Expr!)
        select (FlareExpression)new FlareCallExpression("_Seq_IfThenElse", condition, consequent, alternative);

    /// <summary>
    /// Parentheses only group and add no node, so (a) parses to the same tree as a. The name makes
    /// a failure at this point report that an expression was expected.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Primary =
        Parse.Ref(() => Expr!).Between(Tok(FlareExpressionToken.LParen), Tok(FlareExpressionToken.RParen))
            .Or(Number).Or(HexNumber).Or(String).Or(RegularExpression).Or(Text).Or(Duration).Or(Literal)
            .Or(BuiltIn).Or(Variable).Or(PropertyOrCall).Or(Lambda).Or(Array).Or(Object).Or(Conditional)
            .Named("expression");

    /// <summary>
    /// <c>x.y</c> and <c>x['y']</c> read a member, <c>x[?]</c> and <c>x[*]</c> any and every
    /// element.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, Func<FlareExpression, FlareExpression>> Accessor =
        Tok(FlareExpressionToken.Period).IgnoreThen(Tok(FlareExpressionToken.Identifier))
            .Select(t => (Func<FlareExpression, FlareExpression>)(r => new FlareCallExpression("ElementAt", r, new FlareConstantExpression(t.ToStringValue()))))
        .Or(Tok(FlareExpressionToken.QuestionMark).Value((FlareExpression)new FlareWildcardExpression(FlareExpressionWildcard.Some))
                .Or(Tok(FlareExpressionToken.Asterisk).Value((FlareExpression)new FlareWildcardExpression(FlareExpressionWildcard.Every)))
                .Or(Parse.Ref(() => Expr!))
                .Between(Tok(FlareExpressionToken.LBracket), Tok(FlareExpressionToken.RBracket))
                .Select(index => (Func<FlareExpression, FlareExpression>)(r => new FlareCallExpression("ElementAt", r, index))));

    /// <summary>
    /// Accessors apply left to right, so a.b[0] becomes ElementAt(ElementAt(a, 'b'), 0), and a[?]
    /// passes a Some wildcard as the index.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Postfix =
        from primary in Primary
        from accessors in Accessor.Many()
        select accessors.Aggregate(primary, (r, accessor) => accessor(r));

    /// <summary>
    /// Minus recurses on itself, so --x is Negate(Negate(x)); because Power is built on Unary, -2 ^
    /// 2 parses as Power(Negate(2), 2).
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Unary =
        Tok(FlareExpressionToken.Minus).IgnoreThen(Parse.Ref(() => Unary!)).Select(operand => (FlareExpression)new FlareCallExpression("Negate", operand))
            .Or(Postfix);

    /// <summary>
    /// Parse.Chain folds left, so even power is left-associative: 2 ^ 3 ^ 2 parses as
    /// Power(Power(2, 3), 2).
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Power =
        Parse.Chain(Operator(FlareExpressionToken.Caret, "Power"), Unary, MakeBinary);

    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Multiplicative =
        Parse.Chain(Operator(FlareExpressionToken.Asterisk, "Multiply")
            .Or(Operator(FlareExpressionToken.ForwardSlash, "Divide"))
            .Or(Operator(FlareExpressionToken.Percent, "Modulo")), Power, MakeBinary);

    /// <summary>
    /// a - b - c becomes Subtract(Subtract(a, b), c); a minus reaches Unary only at the start of an
    /// operand, so here it is always binary.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Additive =
        Parse.Chain(Operator(FlareExpressionToken.Plus, "Add").Or(Operator(FlareExpressionToken.Minus, "Subtract")), Multiplicative, MakeBinary);

    /// <summary>
    /// = and == both give Equal, and &lt;&gt; and != both give NotEqual; not is accepted here only
    /// directly before like or in.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, string> ComparisonOperator =
        Operator(FlareExpressionToken.Equal, "Equal")
            .Or(Operator(FlareExpressionToken.DoubleEquals, "Equal"))
            .Or(Operator(FlareExpressionToken.NotEqual, "NotEqual"))
            .Or(Operator(FlareExpressionToken.BangEquals, "NotEqual"))
            .Or(Operator(FlareExpressionToken.LessThan, "LessThan"))
            .Or(Operator(FlareExpressionToken.LessThanOrEqual, "LessThanOrEqual"))
            .Or(Operator(FlareExpressionToken.GreaterThan, "GreaterThan"))
            .Or(Operator(FlareExpressionToken.GreaterThanOrEqual, "GreaterThanOrEqual"))
            .Or(Operator(FlareExpressionToken.Like, "_Seq_Like"))
            .Or(Operator(FlareExpressionToken.In, "_Seq_In"))
            .Or(Tok(FlareExpressionToken.Not).IgnoreThen(
                Operator(FlareExpressionToken.Like, "_Seq_NotLike").Or(Operator(FlareExpressionToken.In, "_Seq_NotIn"))));

    /// <summary>
    /// The right-hand side of a comparison, or of `is null` and `is not null`, applied to the
    /// left-hand operand.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, Func<FlareExpression, FlareExpression>> ComparisonTail =
        (from op in ComparisonOperator
         from rhs in Additive
         from ci in CaseInsensitive
         select (Func<FlareExpression, FlareExpression>)(lhs => new FlareCallExpression(ci, op, lhs, rhs)))
        .Or(from @is in Tok(FlareExpressionToken.Is)
            from not in Tok(FlareExpressionToken.Not).Value(true).OptionalOrDefault(false)
            from @null in Tok(FlareExpressionToken.Null)
            select (Func<FlareExpression, FlareExpression>)(lhs => new FlareCallExpression(not ? "_Seq_IsNotNull" : "_Seq_IsNull", lhs)));

    /// <summary>
    /// The right-hand side is an Additive, not a Comparison, so at most one comparison applies: in
    /// a = b = c the second = is left over, and an exact filter rejects it. ci comes after the
    /// right-hand side, as in Name = 'x' ci.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Comparison =
        from lhs in Additive
        from tail in ComparisonTail.OptionalOrDefault()
        select tail == null ? lhs : tail(lhs);

    /// <summary>
    /// not and ! bind looser than comparisons and may repeat, so not a = b is Not(Equal(a, b)) and
    /// not not a is Not(Not(a)).
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Negation =
        Tok(FlareExpressionToken.Not).Or(Tok(FlareExpressionToken.Bang))
            .IgnoreThen(Parse.Ref(() => Negation!)).Select(operand => (FlareExpression)new FlareCallExpression("Not", operand))
            .Or(Comparison);

    /// <summary>
    /// and and &amp;&amp; both produce And; because and sits below or, a or b and c parses as Or(a,
    /// And(b, c)).
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Conjunction =
        Parse.Chain(Operator(FlareExpressionToken.And, "And").Or(Operator(FlareExpressionToken.DoubleAmpersand, "And")), Negation, MakeBinary);

    /// <summary>
    /// or and || both produce Or, the loosest level.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Disjunction =
        Parse.Chain(Operator(FlareExpressionToken.Or, "Or").Or(Operator(FlareExpressionToken.DoubleBar, "Or")), Conjunction, MakeBinary);

    /// <summary>
    /// Any expression; the query parser builds its clauses from this.
    /// </summary>
    public static TokenListParser<FlareExpressionToken, FlareExpression> Expr { get; } = Disjunction;

    /// <summary>
    /// Adds end-of-input to Expr, so an exact filter must consume every token.
    /// </summary>
    static readonly TokenListParser<FlareExpressionToken, FlareExpression> Filter = Expr.AtEnd();

    /// <summary>
    /// Every chained binary operator goes through here, building a call whose two operands stay in
    /// source order.
    /// </summary>
    static FlareExpression MakeBinary(string operatorName, FlareExpression lhs, FlareExpression rhs) =>
        new FlareCallExpression(operatorName, lhs, rhs);
}
