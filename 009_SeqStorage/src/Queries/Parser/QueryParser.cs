/*
 * Parses SQL-style query text into a Query model using Superpower parser combinators over tokens
 * from one shared SqlTokenizer. Small clause parsers are chained in a fixed order into a single
 * Query parser, and Root requires every token to be consumed. ParseExact throws on any failure.
 * TryParse instead collects the tokenizer or parser error, adds hints when the text looks like
 * filter syntax, and offers a rewritten query as a suggestion only if that rewrite parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Queries.Tokenization;
using Seq.Storage.Util.Parsing;
using Superpower;
using Superpower.Model;
using Superpower.Parsers;
using Superpower.Tokenizers;

namespace Seq.Storage.Queries.Parser
{
    static class QueryParser
    {
        /// <summary>
        /// Shared by both entry points and by the retokenizing of the suggested rewrite.
        /// </summary>
        static readonly SqlTokenizer _tokenizer = new SqlTokenizer();

        static readonly TokenListParser<SqlToken, string> Label =
            from _ in Token.EqualTo(SqlToken.As)
            from id in Token.EqualTo(SqlToken.Identifier)
            select id.ToStringValue();

        static readonly TokenListParser<SqlToken, ExpressionValue> ExpressionValue =
            from expr in SqlExpressionParser.Expr
            select new ExpressionValue(expr);

        public static readonly TokenListParser<SqlToken, Column> Projection =
            from @value in ExpressionValue
            from label in Label.OptionalOrDefault()
            select new Column(@value, label);

        /// <summary>
        /// A lone asterisk becomes an unlabelled column wrapping a wildcard-all expression.
        /// </summary>
        static readonly TokenListParser<SqlToken, Column> Star =
            Token.EqualTo(SqlToken.Asterisk).Value(new Column(new ExpressionValue(new FilterWildcardExpression(FilterWildcard.All)), null));

        /// <summary>
        /// Star is tried before Projection, and the select list needs at least one comma-separated
        /// item.
        /// </summary>
        static readonly TokenListParser<SqlToken, SelectClause> Select =
            from _ in Token.EqualTo(SqlToken.Select)
            from projections in Star.Or(Projection)
                .AtLeastOnceDelimitedBy(Token.EqualTo(SqlToken.Comma))
                .Select(p => p.ToArray())
            select new SelectClause(projections);

        static readonly TokenListParser<SqlToken, WhereClause> Where =
            from _ in Token.EqualTo(SqlToken.Where)
            from expr in SqlExpressionParser.Expr.Named("where clause predicate")
            select new WhereClause(expr);

        static readonly TokenListParser<SqlToken, TimeValue> DurationTimeValue =
            Token.EqualTo(SqlToken.Duration).Apply(SqlTokenParsers.DurationTimeValue);

        /// <summary>
        /// Matches the identifier `time` case-insensitively, followed by a parenthesized duration
        /// token, e.g. `time(5m)`.
        /// </summary>
        static readonly TokenListParser<SqlToken, TimeGrouping> TimeGrouping =
            from time in Token.EqualTo(SqlToken.Identifier).Where(t => t.Span.EqualsValueIgnoreCase("time"))
            from lparen in Token.EqualTo(SqlToken.LParen)
            from t in DurationTimeValue
            from rparen in Token.EqualTo(SqlToken.RParen)
            select new TimeGrouping(t);

        /// <summary>
        /// Try lets parsing backtrack when `time` is not followed by a parenthesized duration, so a
        /// plain identifier named time still parses as an expression grouping instead of failing
        /// after consuming the token.
        /// </summary>
        static readonly TokenListParser<SqlToken, Grouping> Grouping =
            TimeGrouping.Try().Select(t => (Grouping)t)
            .Or(ExpressionValue.Select(v => (Grouping)new ExpressionGrouping(v)))
            .Named("grouping");

        static readonly TokenListParser<SqlToken, GroupByClause> GroupBy =
            from _1 in Token.EqualTo(SqlToken.Group)
            from _2 in Token.EqualTo(SqlToken.By)
            from groupings in Grouping
                .AtLeastOnceDelimitedBy(Token.EqualTo(SqlToken.Comma))
            select new GroupByClause(groupings.ToArray());

        static readonly TokenListParser<SqlToken, OrderingDirection> OrderingDirection =
            Token.EqualTo(SqlToken.Asc).Value(Seq.Storage.Queries.Parser.OrderingDirection.Ascending)
            .Or(Token.EqualTo(SqlToken.Desc).Value(Seq.Storage.Queries.Parser.OrderingDirection.Descending));

        static readonly TokenListParser<SqlToken, HavingClause> Having =
            from _ in Token.EqualTo(SqlToken.Having)
            from expr in SqlExpressionParser.Expr.Named("having clause predicate")
            select new HavingClause(expr);

        /// <summary>
        /// The direction is optional, and when neither asc nor desc follows, the Ordering receives
        /// null.
        /// </summary>
        static readonly TokenListParser<SqlToken, Ordering> Ordering =
            ExpressionValue.Then(expression =>
                from dir in OrderingDirection.Select(d => (OrderingDirection?)d).OptionalOrDefault()
                select new Ordering(expression, dir))
            .Named("ordering");

        static readonly TokenListParser<SqlToken, OrderByClause> OrderBy =
            from _1 in Token.EqualTo(SqlToken.Order)
            from _2 in Token.EqualTo(SqlToken.By)
            from orderings in Ordering
                .AtLeastOnceDelimitedBy(Token.EqualTo(SqlToken.Comma))
            select new OrderByClause(orderings.ToArray());

        /// <summary>
        /// Only `from stream` (case-insensitive) is accepted, and it yields true.
        /// </summary>
        static readonly TokenListParser<SqlToken, bool> From =
            Token.EqualTo(SqlToken.From)
            .IgnoreThen(Token.EqualTo(SqlToken.Identifier).Where(s => s.Span.EqualsValueIgnoreCase("stream")).Named("`stream`"))
            .Value(true);

        /// <summary>
        /// The number is read as a real, and its text is then parsed as ulong: `10` gives 10, while
        /// `2.5` fails with the whole-integer message.
        /// </summary>
        static readonly TokenListParser<SqlToken, LimitClause> Limit =
            from _ in Token.EqualTo(SqlToken.Limit)
            from n in Token.EqualTo(SqlToken.Number).Apply(SqlTokenParsers.Real).SelectCatch(r => ulong.Parse(r.ToStringValue()), "limits must be whole integers")
            select new LimitClause(n);

        static readonly TokenListParser<SqlToken, bool> For =
            from _ in Token.EqualTo(SqlToken.For)
            from __ in Token.EqualTo(SqlToken.Refresh)
            select true;

        /// <summary>
        /// Clauses must appear in exactly this order, and only select is required. Absent clauses
        /// come through as null, while From and For default to false.
        /// </summary>
        static readonly TokenListParser<SqlToken, Query> Query =
            Select.Then(@select =>
            From.OptionalOrDefault(false).Then(fromStream =>
            Where.OptionalOrDefault().Then(@where =>
            GroupBy.OptionalOrDefault().Then(groupBy =>
            Having.OptionalOrDefault().Then(having =>
            OrderBy.OptionalOrDefault().Then(orderBy =>
            Limit.OptionalOrDefault().Then(limit =>
            For.OptionalOrDefault(false).Then(forRefresh =>
                Parse.Return<SqlToken, Query>(new Query(@select, fromStream, @where, groupBy, having, orderBy, limit, forRefresh))))))))));

        /// <summary>
        /// AtEnd turns leftover tokens into an error instead of silently ignoring them.
        /// </summary>
        static readonly TokenListParser<SqlToken, Query> Root =
            Query.AtEnd();

        public static Query ParseExact(string query)
        {
            if (query == null) throw new ArgumentNullException("query");
            // Tokenize and Parse both throw when the input is invalid, so no partial result is
            // returned.
            return Root.Parse(_tokenizer.Tokenize(query));
        }

        public static bool TryParse(string expression, out Query root, out string[] errors, out string suggestion)
        {
            if (expression == null) throw new ArgumentNullException("expression");

            var tokenized = _tokenizer.TryTokenize(expression);

            var errorsList = new List<string>();
            if (!tokenized.HasValue)
            {
                // When tokenization fails, parsing is skipped and only the tokenizer message is
                // recorded.
                errorsList.Add(tokenized.ToString());
            }
            else
            {
                var parsed = Root.TryParse(tokenized.Value);
                if (parsed.HasValue)
                {
                    root = parsed.Value;
                    errors = null;
                    suggestion = null;
                    return true;
                }
                errorsList.Add(parsed.ToString());
            }

            // These hints are appended whichever stage failed, based purely on the raw text.
            if (expression.Contains('"'))
                errorsList.Add("Double-quoted strings are not supported here; SQL queries use 'single-quoted' string syntax.");
            if (new [] { "==", "!=", "!", "&&", "||" }.Any(expression.Contains))
                errorsList.Add("Filter comparison syntax is not supported here; instead use SQL equivalents `=`, `<>`, `and`, `or` and `not`.");
            if (expression.Contains('$'))
                errorsList.Add("Shorthand `$` syntax for event types is not supported here; instead, compare the `0x`-formatted hex value with `@EventType`.");

            // Order matters here: `!=` must be rewritten before `!`, or it would become `not =`.
            // For example, `a != 1 && b == "x"` becomes `a <> 1  and  b = 'x'`, and the final pass
            // collapses double spaces to give `a <> 1 and b = 'x'`. `$` is not rewritten.
            var translated = expression
                .Replace('"', '\'')
                .Replace("==", "=")
                .Replace("!=", "<>")
                .Replace("!", "not ")
                .Replace("&&", " and ")
                .Replace("||", " or ")
                .Replace("  ", " ");

            var translatedTokenized = _tokenizer.TryTokenize(translated);
            // The rewrite is offered only if it both tokenizes and parses completely; otherwise
            // the suggestion is null.
            suggestion = translatedTokenized.HasValue && Root.TryParse(translatedTokenized.Value).HasValue ? translated : null;

            // On failure, root is null and errors holds at least one message.
            root = null;
            errors = errorsList.ToArray();
            return false;
        }
    }
}
