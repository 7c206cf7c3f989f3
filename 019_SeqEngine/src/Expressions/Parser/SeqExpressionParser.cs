/*
 * Builds a recursive-descent parser from Superpower token-list combinators. Each precedence level
 * is a static field that builds on the next tighter level, and the class exposes try-style and
 * throwing entry points for filters and query expressions. Text is first tokenized by
 * SeqTokenizer, using the token set and language version chosen by the entry point. The root
 * parser must then consume every token, producing a tree of call, constant, text, property, lambda
 * and other nodes. Static fields initialize in textual order, so references to fields declared
 * later, such as Expr or a rule's own field, go through Parse.Ref and resolve only when parsing
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Util.Superpower;
using Superpower;
using Superpower.Model;

namespace Seq.Engine.Expressions.Parser;

/// <summary>
/// Parses filter and query expressions from the tokens that <see cref="SeqTokenizer"/> produces.
/// Operators bind, loosest first: or, and, not, comparisons (each optionally followed by
/// <c>ci</c>), + and -, *, / and %, ^, unary minus, then member access and indexers.
/// </summary>
static class SeqExpressionParser
{
    /// <summary>
    /// Filters use the filter token set and default to the latest language version.
    /// </summary>
    public static bool TryParseFilter(string filter, [NotNullWhen(true)] out SeqExpression? expression, [NotNullWhen(false)] out string? error, LanguageVersion languageVersion = LanguageVersion.Latest)
    {
        return TryParse(filter, TokenSet.Filter, languageVersion, out expression, out error);
    }

    /// <summary>
    /// Same as filter parsing, but with the query token set.
    /// </summary>
    public static bool TryParseQueryExpression(string queryExpression, [NotNullWhen(true)] out SeqExpression? expression, [NotNullWhen(false)] out string? error, LanguageVersion languageVersion = LanguageVersion.Latest)
    {
        return TryParse(queryExpression, TokenSet.Query, languageVersion, out expression, out error);
    }

    /// <summary>
    /// Discards the parsed tree; only success and the error message matter.
    /// </summary>
    public static bool IsValidQueryExpression(string queryExpression, [NotNullWhen(false)] out string? error)
    {
        return TryParseQueryExpression(queryExpression, out _, out error);
    }

    /// <summary>
    /// Throwing form: a failed parse becomes a SeqSyntaxErrorException carrying the tokenizer's or
    /// parser's message.
    /// </summary>
    public static SeqExpression ParseFilter(string filter)
    {
        if (!TryParseFilter(filter, out var expression, out var error))
            throw new SeqSyntaxErrorException(error);

        return expression;
    }

    public static SeqExpression ParseQueryExpression(string queryExpression)
    {
        if (!TryParseQueryExpression(queryExpression, out var expression, out var error))
            throw new SeqSyntaxErrorException(error);

        return expression;
    }

    /// <summary>
    /// Two stages can each fail: tokenizing, then parsing the whole token list. Either failure
    /// returns false, with expression null and the result's ToString as the error. Success sets
    /// error to null, which keeps the NotNullWhen contracts.
    /// </summary>
    static bool TryParse(string text, TokenSet tokenSet, LanguageVersion languageVersion, [NotNullWhen(true)] out SeqExpression? expression, [NotNullWhen(false)] out string? error)
    {
        // Null text throws instead of being reported as a syntax error.
        if (text == null) throw new ArgumentNullException(nameof(text));

        // The token set and language version decide, among other things, whether in, is and like
        // arrive as keywords or as identifiers.
        var tokens = new SeqTokenizer(tokenSet, languageVersion).TryTokenize(text);
        if (!tokens.HasValue)
        {
            expression = null;
            error = tokens.ToString();
            return false;
        }

        // Root requires all tokens to be consumed, so tokens left after a valid expression are an
        // error.
        var result = Root.TryParse(tokens.Value);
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

    /// <summary>
    /// Matches the operator's token, or its identifier form for keywords, and yields the operator
    /// name that MakeBinary receives.
    /// </summary>
    static TokenListParser<SeqExpressionToken, string> Operator(SeqExpressionToken token, string operatorName) =>
        Keyword(token).Value(operatorName);

    /// <summary>
    /// In 2022 syntax <c>in</c>, <c>is</c> and <c>like</c> are tokenized as identifiers, so where an
    /// operator is expected, an identifier with the keyword's text stands for it.
    /// </summary>
    static TokenListParser<SeqExpressionToken, Token<SeqExpressionToken>> Keyword(SeqExpressionToken token) =>
        token is SeqExpressionToken.In or SeqExpressionToken.Is or SeqExpressionToken.Like
            ? TokenExt.EqualTo(token).Or(TokenExt.EqualTo(SeqExpressionToken.Identifier).Where(t => t.Span.EqualsValueIgnoreCase(token.ToString())))
            : TokenExt.EqualTo(token);

    /// <summary>
    /// An optional ci modifier. When it is absent the result is a default token whose HasValue is
    /// false, and callers test that.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Token<SeqExpressionToken>> CI =
        TokenExt.EqualTo(SeqExpressionToken.CI).OptionalOrNull();

    /// <summary>
    /// Accepts digits and a decimal point only. A leading minus is parsed separately by Unary as a
    /// negate call.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Number =
        TokenExt.EqualTo(SeqExpressionToken.Number)
            .Select(t => (SeqExpression)new SeqConstantExpression(decimal.Parse(t.ToStringValue(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)));

    /// <summary>
    /// Drops the token's first two characters and parses the rest as a hexadecimal ulong, then
    /// converts it to decimal; for a token such as 0xFF, FF gives 255. The token text is passed
    /// along as well. A value too large for ulong becomes a parse failure with the given message.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> HexNumber =
        TokenExt.EqualTo(SeqExpressionToken.HexNumber)
            .SelectCatch(t => (SeqExpression)new SeqConstantExpression((decimal)ulong.Parse(t.ToStringValue()[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture), t.ToStringValue()), "the hexadecimal literal is too large");

    /// <summary>
    /// Parses the token text again with the duration grammar, which must reach the end, and stores
    /// the duration's ticks. A duration too large to represent becomes a parse failure with the
    /// given message.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Duration =
        TokenExt.EqualTo(SeqExpressionToken.Duration)
            .SelectCatch(t => (SeqExpression)new SeqConstantExpression(
                SeqExpressionTokenParsers.DurationTimeValue.AtEnd().TryParse(t.ToStringValue()).Value.ToDuration().Ticks,
                t.ToStringValue()), "the duration is too large");

    /// <summary>
    /// The string token is unescaped by the SQL string grammar and becomes a string constant.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> String =
        TokenExt.EqualTo(SeqExpressionToken.String)
            .Apply(SeqExpressionTokenParsers.SqlString)
            .Select(s => (SeqExpression)new SeqConstantExpression(s));

    /// <summary>
    /// Free text matches case-insensitively, while the deprecated case-sensitive fragment form
    /// yields Exact matching.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> TextFragment =
        TokenExt.EqualTo(SeqExpressionToken.TextFragment)
            .Apply(SeqExpressionTokenParsers.CaseInsensitiveTextExpression)
            .Select(s => (SeqExpression)new SeqTextExpression(s, SeqTextMatching.Insensitive))
        .Or(TokenExt.EqualTo(SeqExpressionToken.DeprecatedCaseSensitiveTextFragment)
            .Apply(SeqExpressionTokenParsers.CaseSensitiveTextExpression)
            .Select(s => (SeqExpression)new SeqTextExpression(s, SeqTextMatching.Exact)));

    /// <summary>
    /// A trailing ci gives the pattern its case-insensitive matching kind.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> RegularExpression =
        TokenExt.EqualTo(SeqExpressionToken.RegularExpression)
            .Apply(SeqExpressionTokenParsers.RegularExpression)
            .Then(rx => CI.Select(ci => (SeqExpression)new SeqTextExpression(rx, ci.HasValue ? SeqTextMatching.RegularExpressionInsensitive : SeqTextMatching.RegularExpression)));

    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Literal =
        TokenExt.EqualTo(SeqExpressionToken.True).Value((SeqExpression)new SeqConstantExpression(true))
            .Or(TokenExt.EqualTo(SeqExpressionToken.False).Value((SeqExpression)new SeqConstantExpression(false)))
            .Or(TokenExt.EqualTo(SeqExpressionToken.Null).Value((SeqExpression)new SeqConstantExpression(null)));

    /// <summary>
    /// Drops the token's first character to form the property name, which is flagged as built-in.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> BuiltInProperty =
        TokenExt.EqualTo(SeqExpressionToken.BuiltInIdentifier)
            .Select(t => (SeqExpression)new SeqPropertyExpression(t.ToStringValue()[1..], isBuiltIn: true));

    /// <summary>
    /// The variable keeps its whole token text as its name.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Variable =
        TokenExt.EqualTo(SeqExpressionToken.Variable)
            .Select(t => (SeqExpression)new SeqVariableExpression(t.ToStringValue()));

    /// <summary>
    /// An argument may be <c>*</c>, as in <c>count(*)</c>.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression[]> Arguments =
        TokenExt.EqualTo(SeqExpressionToken.Asterisk).Value((SeqExpression)new SeqWildcardExpression(SeqExpressionWildcard.Every))
            .Or(Parse.Ref(() => Expr!))
            .ManyDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            .Between(TokenExt.EqualTo(SeqExpressionToken.LParen), TokenExt.EqualTo(SeqExpressionToken.RParen));

    /// <summary>
    /// A name followed by an argument list is a call, and <c>ci</c> after the call selects its
    /// case-insensitive form; a bare name is a property of the event.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> CallOrProperty =
        from name in TokenExt.EqualTo(SeqExpressionToken.Identifier)
        from call in Arguments.Then(args => CI.Select(ci => (args, ci))).Select(c => ((SeqExpression[], Token<SeqExpressionToken>)?)c).OptionalOrDefault()
        select call is var (args, ci)
            ? (SeqExpression)new SeqCallExpression(ci.HasValue, name.ToStringValue(), args)
            : new SeqPropertyExpression(name.ToStringValue(), isBuiltIn: false);

    /// <summary>
    /// Comma-separated expressions in brackets; [] gives an empty array.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Array =
        Parse.Ref(() => Expr!)
            .ManyDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            .Between(TokenExt.EqualTo(SeqExpressionToken.LBracket), TokenExt.EqualTo(SeqExpressionToken.RBracket))
            .Select(elements => (SeqExpression)new SeqArrayExpression(elements));

    /// <summary>
    /// A key is an identifier or a quoted string, and is stored as a string constant either way;
    /// its value is any expression.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, KeyValuePair<SeqExpression, SeqExpression>> Member =
        from key in TokenExt.EqualTo(SeqExpressionToken.Identifier).Select(t => t.ToStringValue())
            .Or(TokenExt.EqualTo(SeqExpressionToken.String).Apply(SeqExpressionTokenParsers.SqlString))
        from colon in TokenExt.EqualTo(SeqExpressionToken.Colon)
        from value in Parse.Ref(() => Expr!)
        select new KeyValuePair<SeqExpression, SeqExpression>(new SeqConstantExpression(key), value);

    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Object =
        Member
            .ManyDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            .Between(TokenExt.EqualTo(SeqExpressionToken.LBrace), TokenExt.EqualTo(SeqExpressionToken.RBrace))
            .Select(members => (SeqExpression)new SeqObjectExpression(members));

    /// <summary>
    /// Parameters sit between bars and are followed by a body, as in |x| x &gt; 1. The body is
    /// passed through SeqExpressionParameterBinder.BindBody with those parameters before the lambda
    /// node is built.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Lambda =
        from parameters in TokenExt.EqualTo(SeqExpressionToken.Identifier)
            .Select(t => new SeqParameterExpression(t.ToStringValue()))
            .ManyDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            .Between(TokenExt.EqualTo(SeqExpressionToken.Bar), TokenExt.EqualTo(SeqExpressionToken.Bar))
        from body in Parse.Ref(() => Expr!)
        select (SeqExpression)new SeqLambdaExpression(parameters, SeqExpressionParameterBinder.BindBody(parameters, body));

    /// <summary>
    /// if-then-else becomes one three-operand intermediate call, and each of the three parts is a
    /// full expression.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Conditional =
        from @if in TokenExt.EqualTo(SeqExpressionToken.If)
        from condition in Parse.Ref(() => Expr!)
        from then in TokenExt.EqualTo(SeqExpressionToken.Then)
        from consequent in Parse.Ref(() => Expr!)
        from @else in TokenExt.EqualTo(SeqExpressionToken.Else)
        from alternative in Parse.Ref(() => Expr!)
        select (SeqExpression)new SeqCallExpression(false, ExpressionLanguage.IntermediateOpIfThenElse, condition, consequent, alternative);

    /// <summary>
    /// Alternatives are tried in order, starting with a parenthesized expression. Named sets the
    /// description given to this rule in parse error messages.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Primary =
        Parse.Ref(() => Expr!).Between(TokenExt.EqualTo(SeqExpressionToken.LParen), TokenExt.EqualTo(SeqExpressionToken.RParen))
            .Or(Number)
            .Or(HexNumber)
            .Or(Duration)
            .Or(String)
            .Or(TextFragment)
            .Or(RegularExpression)
            .Or(Literal)
            .Or(BuiltInProperty)
            .Or(Variable)
            .Or(CallOrProperty)
            .Or(Array)
            .Or(Object)
            .Or(Lambda)
            .Or(Conditional)
            .Named("expression");

    /// <summary>
    /// Member access <c>.Name</c>, wildcards <c>[?]</c> and <c>[*]</c>, and indexers <c>[e]</c>
    /// all become ElementAt calls.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Accessor =
        TokenExt.EqualTo(SeqExpressionToken.Period)
            .IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.Identifier))
            .Select(t => (SeqExpression)new SeqConstantExpression(t.ToStringValue()))
        .Or(TokenExt.EqualTo(SeqExpressionToken.QuestionMark).Value((SeqExpression)new SeqWildcardExpression(SeqExpressionWildcard.Some))
            .Or(TokenExt.EqualTo(SeqExpressionToken.Asterisk).Value((SeqExpression)new SeqWildcardExpression(SeqExpressionWildcard.Every)))
            .Or(Parse.Ref(() => Expr!))
            .Between(TokenExt.EqualTo(SeqExpressionToken.LBracket), TokenExt.EqualTo(SeqExpressionToken.RBracket)));

    /// <summary>
    /// Folds accessors left to right, so a.b[0] becomes ElementAt(ElementAt(a, 'b'), 0).
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Postfix =
        from receiver in Primary
        from accessors in Accessor.Many()
        select accessors.Aggregate(receiver, (r, a) => new SeqCallExpression(false, ExpressionLanguage.OpElementAt, r, a));

    /// <summary>
    /// Minus recurses into Unary, so --x becomes Negate(Negate(x)). Because ^ takes Unary operands,
    /// -2 ^ 2 parses as (-2) ^ 2.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Unary =
        TokenExt.EqualTo(SeqExpressionToken.Minus)
            .IgnoreThen(Parse.Ref(() => Unary!))
            .Select(operand => (SeqExpression)new SeqCallExpression(false, ExpressionLanguage.OpNegate, operand))
        .Or(Postfix);

    /// <summary>
    /// Parse.Chain folds left, so 2 ^ 3 ^ 2 groups as (2 ^ 3) ^ 2.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Power =
        Parse.Chain(Operator(SeqExpressionToken.Caret, ExpressionLanguage.OpPower), Unary, MakeBinary);

    /// <summary>
    /// Also folds left: 8 / 4 / 2 is (8 / 4) / 2, which is 1.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Multiplicative =
        Parse.Chain(
            Operator(SeqExpressionToken.Asterisk, ExpressionLanguage.OpMultiply)
                .Or(Operator(SeqExpressionToken.ForwardSlash, ExpressionLanguage.OpDivide))
                .Or(Operator(SeqExpressionToken.Percent, ExpressionLanguage.OpModulo)),
            Power,
            MakeBinary);

    /// <summary>
    /// Binds below multiplication, so 1 + 2 * 3 parses as Add(1, Multiply(2, 3)).
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Additive =
        Parse.Chain(
            Operator(SeqExpressionToken.Plus, ExpressionLanguage.OpAdd)
                .Or(Operator(SeqExpressionToken.Minus, ExpressionLanguage.OpSubtract)),
            Multiplicative,
            MakeBinary);

    /// <summary>
    /// Reads is null or is not null, choosing the runtime null-test operator. is may arrive as an
    /// identifier and is matched through Keyword.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, string> IsNullSuffix =
        from @is in Keyword(SeqExpressionToken.Is)
        from not in TokenExt.EqualTo(SeqExpressionToken.Not).OptionalOrNull()
        from @null in TokenExt.EqualTo(SeqExpressionToken.Null)
        select not.HasValue ? ExpressionLanguage.RuntimeOpIsNotNull : ExpressionLanguage.RuntimeOpIsNull;

    /// <summary>
    /// The null test wraps the whole additive operand in a one-operand call, so x + 1 is null tests
    /// the sum.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Comparand =
        from operand in Additive
        from isNull in IsNullSuffix.OptionalOrNull()
        select isNull != null ? new SeqCallExpression(false, isNull, operand) : operand;

    /// <summary>
    /// Two token kinds map to equality and two to inequality. The not like and not in forms are
    /// wrapped in Try, so a not that is followed by anything else fails without consuming the not.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, string> ComparisonOperator =
        Operator(SeqExpressionToken.Equal, ExpressionLanguage.OpEqual)
            .Or(Operator(SeqExpressionToken.DoubleEquals, ExpressionLanguage.OpEqual))
            .Or(Operator(SeqExpressionToken.NotEqual, ExpressionLanguage.OpNotEqual))
            .Or(Operator(SeqExpressionToken.BangEquals, ExpressionLanguage.OpNotEqual))
            .Or(Operator(SeqExpressionToken.LessThan, ExpressionLanguage.OpLessThan))
            .Or(Operator(SeqExpressionToken.LessThanOrEqual, ExpressionLanguage.OpLessThanOrEqual))
            .Or(Operator(SeqExpressionToken.GreaterThan, ExpressionLanguage.OpGreaterThan))
            .Or(Operator(SeqExpressionToken.GreaterThanOrEqual, ExpressionLanguage.OpGreaterThanOrEqual))
            .Or(Operator(SeqExpressionToken.Like, ExpressionLanguage.IntermediateOpSqlLike))
            .Or(Operator(SeqExpressionToken.In, ExpressionLanguage.IntermediateOpSqlIn))
            .Or(TokenExt.EqualTo(SeqExpressionToken.Not)
                .IgnoreThen(Operator(SeqExpressionToken.Like, ExpressionLanguage.IntermediateOpSqlNotLike)
                    .Or(Operator(SeqExpressionToken.In, ExpressionLanguage.IntermediateOpSqlNotIn)))
                .Try());

    /// <summary>
    /// The optional ci modifier read with each comparison sets IgnoreCase on that comparison's
    /// call.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Comparison =
        Util.Superpower.Combinators.ChainModified(
            ComparisonOperator,
            Comparand,
            CI,
            (op, lhs, rhs, ci) => (SeqExpression)new SeqCallExpression(ci.HasValue, op, lhs, rhs));

    /// <summary>
    /// Both not and ! are accepted and recurse, so not not x becomes Not(Not(x)). Negation binds
    /// looser than comparison, so not a = b is Not(a = b).
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Negation =
        TokenExt.EqualTo(SeqExpressionToken.Not).Or(TokenExt.EqualTo(SeqExpressionToken.Bang))
            .IgnoreThen(Parse.Ref(() => Negation!))
            .Select(operand => (SeqExpression)new SeqCallExpression(false, ExpressionLanguage.OpNot, operand))
        .Or(Comparison);

    /// <summary>
    /// The two and spellings are synonyms, and the chain folds left.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Conjunction =
        Parse.Chain(
            Operator(SeqExpressionToken.And, ExpressionLanguage.OpAnd)
                .Or(Operator(SeqExpressionToken.DoubleAmpersand, ExpressionLanguage.OpAnd)),
            Negation,
            MakeBinary);

    /// <summary>
    /// and binds tighter than or, so a or b and c parses as Or(a, And(b, c)).
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Disjunction =
        Parse.Chain(
            Operator(SeqExpressionToken.Or, ExpressionLanguage.OpOr)
                .Or(Operator(SeqExpressionToken.DoubleBar, ExpressionLanguage.OpOr)),
            Conjunction,
            MakeBinary);

    /// <summary>
    /// An expression, as it appears on its own or inside a query clause.
    /// </summary>
    public static readonly TokenListParser<SeqExpressionToken, SeqExpression> Expr =
        SeqExpressionParserConfig.Instance.MaximumRecursiveDepth is { } maximumDepth
            ? Disjunction.ToMaximumDepth(maximumDepth)
            : Disjunction;

    /// <summary>
    /// AtEnd makes parsing fail when any token is left unconsumed.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SeqExpression> Root = Expr.AtEnd();

    /// <summary>
    /// Every chained binary operator becomes a two-operand call with IgnoreCase false.
    /// </summary>
    static SeqExpression MakeBinary(string operatorName, SeqExpression lhs, SeqExpression rhs) =>
        new SeqCallExpression(false, operatorName, lhs, rhs);
}
