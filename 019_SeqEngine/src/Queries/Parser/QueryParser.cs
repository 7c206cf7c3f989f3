/*
 * Turns query text into a Query syntax tree, using Superpower parser combinators over tokens from
 * a SeqTokenizer set up for queries. ParseExact tokenizes and parses in one step and leaves any
 * failure to the Tokenize and Parse calls. TryParse collects error messages instead, adds hints
 * about C-style syntax, and offers a rewritten query as a suggestion only when that rewrite
 * parses. The static fields build small parsers (labels, columns, groupings, orderings) into
 * clause parsers, which Query chains in a fixed order and Root requires to consume every token.
 * Static initializers run in textual order, so each field must come after the fields it uses.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Parser;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Queries.Ast;
using Seq.Engine.Util.Superpower;
using Superpower;
using Superpower.Model;

namespace Seq.Engine.Queries.Parser;

public static class QueryParser
{
    /// <summary>
    /// Always parses with the latest language version; use TryParse to pick a different version.
    /// </summary>
    public static Query ParseExact(string query)
    {
        if (query is null)
            throw new ArgumentNullException(nameof(query));
        
        var tokens = new SeqTokenizer(TokenSet.Query, LanguageVersion.Latest).Tokenize(query);
        return Root.Parse(tokens);
    }

    /// <summary>
    /// On success, root is set and errors and suggestion are null. On failure, root is null, errors
    /// holds at least one message, and suggestion may hold a corrected query.
    /// </summary>
    public static bool TryParse(string expression, [NotNullWhen(true)] out Query? root, [NotNullWhen(false)] out string[]? errors, out string? suggestion, LanguageVersion languageVersion = LanguageVersion.Latest)
    {
        if (expression is null) throw new ArgumentNullException(nameof(expression));
        
        var tokenizer = new SeqTokenizer(TokenSet.Query, languageVersion);
        
        // A tokenization failure is recorded without trying to parse, and the code then goes on to
        // the hint checks.
        var tokenized = tokenizer.TryTokenize(expression);
        List<string> issues = new();
        if (!tokenized.HasValue)
        {
            issues.Add(tokenized.ToString());
        }
        else
        {
            // Root only succeeds when the whole token list forms one query.
            var parsed = Root.TryParse(tokenized.Value);
            if (parsed.HasValue)
            {
                // All clear! No need to check suggestions.
                root = parsed.Value;
                errors = null;
                suggestion = null;
                return true;
            }
            
            issues.Add(parsed.ToString());
        }

        // These hints are added whether tokenizing or parsing failed, because both can come from
        // syntax written for other languages.
        if (expression.Contains('"'))
            issues.Add("Double-quoted strings are not supported here; queries use 'single-quoted' string syntax.");

        // This is a substring test over the raw text, so one hint covers all listed operators. For
        // example, "a != b" adds it once.
        if (new [] {"==", "!=", "!", "&&", "||"}.Any(expression.Contains))
            issues.Add("Queries only support `=`, `<>`, `and`, `or`, and `not` in logical expressions.");

        // Order matters: "!=" is rewritten before "!", so "a != 1" becomes "a <> 1" and not "a not
        // = 1". The padded " and " and " or " let "a&&b" become "a and b". The final Replace turns
        // "a && b" (first "a  and  b") back into "a and b".
        var tentative = expression
            .Replace('"', '\'')
            .Replace("==", "=")
            .Replace("!=", "<>")
            .Replace("!", "not ")
            .Replace("&&", " and ")
            .Replace("||", " or ")
            .Replace("  ", " ");
        // Uses the same tokenizer, and so the same language version, as the first attempt.
        var tentativeTokenized = tokenizer.TryTokenize(tentative);
        if (tentativeTokenized.HasValue)
        {
            var tentativeParsed = Root.TryParse(tentativeTokenized.Value);
            // The rewrite is offered only if it tokenizes and parses completely. Otherwise no
            // suggestion is given.
            suggestion = tentativeParsed.HasValue ? tentative : null;
        }
        else
        {
            suggestion = null;
        }
        
        root = null;
        errors = issues.ToArray();
        return false;
    }
    
    /// <summary>
    /// Matches `as` followed by an identifier and yields the identifier's text.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, string> Label = TokenExt.EqualTo(SeqExpressionToken.As)
            .IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.Identifier).Select(t => t.ToStringValue()));

    static readonly TokenListParser<SeqExpressionToken, SeqExpression> ExpressionValue = SeqExpressionParser.Expr;

    /// <summary>
    /// A column is any expression, with a null label when no `as` clause follows.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Column> Projection =
        from v in ExpressionValue
        from l in Label.OptionalOrNull()
        select new Column(v, l);

    /// <summary>
    /// A bare `*` becomes a wildcard column with no label.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Column> Star =
        TokenExt.EqualTo(SeqExpressionToken.Asterisk)
            .Value(new Column(new SeqWildcardExpression(SeqExpressionWildcard.Every), null));

    /// <summary>
    /// `explain` alone yields ExplainClause.Explain. A following `analyze` or `lower` selects that
    /// variant instead.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, ExplainClause> ExplainAnalyze =
        from _ in TokenExt.EqualTo(SeqExpressionToken.Explain)
        from explainClause in TokenExt.EqualTo(SeqExpressionToken.Analyze).Value(ExplainClause.Analyze)
            .Or(TokenExt.EqualTo(SeqExpressionToken.Lower).Value(ExplainClause.Lower))
            .OptionalOrDefault(ExplainClause.Explain)
        select explainClause;
    
    /// <summary>
    /// Star is tried before Projection, and at least one column is required. Columns are separated
    /// by commas.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, SelectClause> Select =
        (
            from p in TokenExt.EqualTo(SeqExpressionToken.Select).IgnoreThen(
                (Star.Or(Projection)).AtLeastOnceDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            )
            select p.ToArray()
        )
        .Select(projections => new SelectClause(projections));

    /// <summary>
    /// The target must be a variable token; a plain identifier is not accepted.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, IntoClause> Into =
        TokenExt.EqualTo(SeqExpressionToken.Into)
            .IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.Variable))
            .Select(v => new IntoClause(v.ToStringValue()));

    static readonly TokenListParser<SeqExpressionToken, WhereClause> Where =
        TokenExt.EqualTo(SeqExpressionToken.Where)
            .IgnoreThen(SeqExpressionParser.Expr.Named("where clause predicate"))
            .Select(e => new WhereClause(e));

    static readonly TokenListParser<SeqExpressionToken, TimeValue> DurationTimeValue =
        TokenExt.EqualTo(SeqExpressionToken.Duration).Apply(SeqExpressionTokenParsers.DurationTimeValue);

    /// <summary>
    /// Matches `time(&lt;duration&gt;)`, with `time` compared case-insensitively as an identifier.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, TimeGrouping> TimeGrouping =
        from time in TokenExt.EqualTo(SeqExpressionToken.Identifier)
            .Where(t => t.Span.EqualsValueIgnoreCase("time"))
        from lparen in TokenExt.EqualTo(SeqExpressionToken.LParen)
        from t in DurationTimeValue
        from rparen in TokenExt.EqualTo(SeqExpressionToken.RParen)
        select new TimeGrouping(t);

    /// <summary>
    /// Try lets the parser back up if `time` is not followed by a parenthesized duration, so an
    /// expression that starts with the identifier `time` can still parse. `ci` may come before or
    /// after the label, but only one is taken. Either position marks the grouping case-insensitive.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Grouping> Grouping =
        Superpower.Combinators.Named(
            TimeGrouping.Try().Select(t => (Grouping)t)
            .Or(
                from v in ExpressionValue
                from ci in TokenExt.EqualTo(SeqExpressionToken.CI).OptionalOrNull()
                from l in Label.OptionalOrNull()
                from trailingCI in TokenExt.EqualTo(SeqExpressionToken.CI).Where(_ => !ci.HasValue).OptionalOrNull()
                select (Grouping)new ExpressionGrouping(v, ci.HasValue || trailingCI.HasValue, l)),
            "grouping");

    /// <summary>
    /// `group by` must be followed by at least one grouping. Groupings are separated by commas.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, GroupByClause> GroupBy =
        (
            from p in TokenExt.EqualTo(SeqExpressionToken.Group)
                .IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.By))
                .IgnoreThen(
                    Grouping.AtLeastOnceDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
                )
            select p.ToArray()
        )
        .Select(groupings => new GroupByClause(groupings));

    static readonly TokenListParser<SeqExpressionToken, Ast.OrderingDirection> OrderingDirection =
        TokenExt.EqualTo(SeqExpressionToken.Asc).Value(Ast.OrderingDirection.Ascending)
            .Or(TokenExt.EqualTo(SeqExpressionToken.Desc).Value(Ast.OrderingDirection.Descending));

    static readonly TokenListParser<SeqExpressionToken, HavingClause> Having =
        TokenExt.EqualTo(SeqExpressionToken.Having)
            .IgnoreThen(SeqExpressionParser.Expr.Named("having clause predicate"))
            .Select(e => new HavingClause(e));

    /// <summary>
    /// The direction is null when omitted. As in Grouping, `ci` may come before or after the
    /// direction, but only once.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Ast.Ordering> Ordering =
        Superpower.Combinators.Named(
            (
                from ze in ExpressionValue
                from ci in TokenExt.EqualTo(SeqExpressionToken.CI).OptionalOrNull()
                from zd in
                    OrderingDirection.Select(d => (Ast.OrderingDirection?)d).OptionalOrDefault()
                from trailingCI in TokenExt.EqualTo(SeqExpressionToken.CI).Where(_ => !ci.HasValue).OptionalOrNull()
                select new Ast.Ordering(ze, zd, ci.HasValue || trailingCI.HasValue)),
            "ordering");

    static readonly TokenListParser<SeqExpressionToken, OrderByClause> OrderBy =
        (
            from p in TokenExt.EqualTo(SeqExpressionToken.Order)
                .IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.By))
                .IgnoreThen(
                    Ordering.AtLeastOnceDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
                )
            select p.ToArray()
        )
        .Select(orderings => new OrderByClause(orderings));

    /// <summary>
    /// The source after `from` is the identifier `stream` or `series`, matched case-insensitively.
    /// It is followed by zero or more `lateral &lt;expr&gt; as &lt;label&gt;` joins, each of which
    /// needs a label. The `from` token itself (Item1) is discarded.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, FromClause> From =
        TokenExt.EqualTo(SeqExpressionToken.From)
            .Sequence(
                TokenExt.EqualTo(SeqExpressionToken.Identifier).Where(s => s.Span.EqualsValueIgnoreCase("stream")).Value(StorageSchema.Stream).Named("`stream`").Or(
                    TokenExt.EqualTo(SeqExpressionToken.Identifier).Where(s => s.Span.EqualsValueIgnoreCase("series")).Value(StorageSchema.Series).Named("`series`")
                ),
                TokenExt.EqualTo(SeqExpressionToken.Lateral).IgnoreThen(ExpressionValue)
                    .Then(sf =>
                        from l in Label
                        select new CrossJoinLateral(sf, l)
                    )
                    .Many())
            .Select(f => new FromClause(f.Item2, f.Item3));

    /// <summary>
    /// The number is parsed as a real and its text is then given to ulong.Parse. For example,
    /// `limit 10.5` fails that parse and is reported as "limits must be whole integers".
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, LimitClause> Limit =
        TokenExt.EqualTo(SeqExpressionToken.Limit).IgnoreThen(TokenExt.EqualTo(SeqExpressionToken.Number))
            .Apply(SeqExpressionTokenParsers.Real)
            .SelectCatch(r => ulong.Parse(r.ToStringValue()), "limits must be whole integers")
            .Select(n => new LimitClause(n));

    /// <summary>
    /// An option is a name with an optional parenthesized argument list, which may be empty.
    /// Without parentheses, args is an empty array.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, ForOption> ForOption =
        from name in TokenExt.EqualTo(SeqExpressionToken.Identifier)
        from args in TokenExt.EqualTo(SeqExpressionToken.LParen)
            .IgnoreThen(SeqExpressionParser.Expr.ManyDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma)))
            .Then(value => TokenExt.EqualTo(SeqExpressionToken.RParen).Value(value))
            .OptionalOrDefault([])
        select new ForOption(name.ToStringValue(), args);
    
    /// <summary>
    /// `for` needs at least one option. Options are separated by commas.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, ForClause> For =
        TokenExt.EqualTo(SeqExpressionToken.For)
            .IgnoreThen(
                ForOption.AtLeastOnceDelimitedBy(TokenExt.EqualTo(SeqExpressionToken.Comma))
            )
            .Select(options => new ForClause(options));

    /// <summary>
    /// Clauses must appear in this order and all but Select are optional. Because there are more
    /// than seven items, the last three sit in Rest. The constructor takes them in a different
    /// order: select, into, where, group by, having, order by, limit, for, explain, then from.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Query> Query =
        ExplainAnalyze.Optional()
            .Sequence(
                Select,
                Into.OptionalOrNull(),
                From.OptionalOrNull(),
                Where.OptionalOrNull(),
                GroupBy.OptionalOrNull(),
                Having.OptionalOrNull(),
                OrderBy.OptionalOrNull(),
                Limit.OptionalOrNull(),
                For.OptionalOrNull()
            )
            .Select(clauses => new Query(
                clauses.Item2,
                clauses.Item3,
                clauses.Item5,
                clauses.Item6,
                clauses.Item7,
                clauses.Rest.Item1,
                clauses.Rest.Item2,
                clauses.Rest.Item3,
                clauses.Item1,
                clauses.Item4
            ));

    /// <summary>
    /// AtEnd makes any token left after a complete query a parse error, rather than letting it be
    /// silently ignored.
    /// </summary>
    static readonly TokenListParser<SeqExpressionToken, Query> Root =
        Query.AtEnd();
}
