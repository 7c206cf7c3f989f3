/*
 * Turns user-typed text into strict forms the rest of the program accepts. ToStrictExpression
 * tries, in order, to parse the input, validate its root, and check its regular expressions. The
 * first failure makes it wrap the whole input as a quoted text search and report why. ToSliceQuery
 * parses a SQL-like query and renders each clause with the SQL formatter. The other members are
 * thin wrappers that check or format strict and SQL input.
 */
using System;
using System.Linq;
using Flare.Events.Filters.Expressions;
using Flare.Events.Filters.Formatting;
using Flare.Events.Filters.RegularExpressions;
using Flare.Queries.Parser;
using Flare.Util.Parsing;

namespace Flare.Events.Filters
{
    public static class UserExpressionSyntax
    {
        /// <summary>
        /// Translates a fuzzy, user filter expression into a strict expression. Input that is not
        /// a valid expression is turned into a text search instead.
        /// </summary>
        public static void ToStrictExpression(string fuzzy, out string strict, out bool matchedAsText, out string reasonMatchedAsText)
        {
            // Blank input throws instead of becoming an empty text search.
            if (string.IsNullOrWhiteSpace(fuzzy))
                throw new ArgumentException("Filter is required");

            var result = FilterExpressionParser.TryParse(fuzzy);
            if (!result.WasSuccessful)
            {
                // Return the filter as probably intended but not actually an expression
                matchedAsText = true;
                strict = TextToContainsExpression(fuzzy);
                // The reason comes from the parser's error message.
                reasonMatchedAsText = result.FormatErrorMessage();

                return;
            }

            var ast = result.Value;
            // IsValidAtRoot sets the reason itself, so it is not assigned again here.
            if (!IsValidAtRoot(fuzzy, ast, out reasonMatchedAsText))
            {
                matchedAsText = true;
                strict = TextToContainsExpression(fuzzy);
                return;
            }

            // Regular expressions are checked only after the root shape is accepted. Several
            // messages are joined with spaces.
            var regErrors = FilterExpressionRegexChecker.Check(ast);
            if (regErrors.Length > 0)
            {
                matchedAsText = true;
                strict = TextToContainsExpression(fuzzy);
                reasonMatchedAsText = string.Join(" ", regErrors);
                return;
            }

            matchedAsText = false;
            // The strict text is re-rendered from the parsed tree, not copied from the input.
            strict = ast.ToString();
            reasonMatchedAsText = null;
        }

        static bool IsValidAtRoot(string input, FilterExpression filterExpression, out string reasonMatchedAsText)
        {
            // The root checks below are skipped when the input, after leading whitespace, starts
            // with "(". So `Warnings` is rejected but `(Warnings)` is accepted.
            if (!input.TrimStart().StartsWith("("))
            {
                // Property name or constant can't be at the root; example: All(Warnings)
                if (filterExpression is FilterPropertyExpression ||
                    filterExpression is FilterConstantExpression ||
                    filterExpression is FilterSubpropertyExpression)
                {
                    reasonMatchedAsText = "A property name or constant alone is not a valid filter expression.";
                    return false;
                }

                // Call expression can't be at the root unless it's one of the allowed root operators
                {
                    var callExpression = filterExpression as FilterCallExpression;
                    // A call whose operator is not in UserSyntaxRootOperators is rejected, and its
                    // operator name appears in the message.
                    if (callExpression != null && !FilterLanguage.UserSyntaxRootOperators.Contains(callExpression.OperatorName))
                    {
                        reasonMatchedAsText = $"The `{callExpression.OperatorName}` operator alone is not a valid filter expression.";
                        return false;
                    }
                }
            }

            var textExpression = filterExpression as FilterTextExpression;
            // This check runs even for parenthesised input. A bare exact-text literal is rejected
            // unless the input contains `@"` anywhere.
            if (textExpression != null && textExpression.Matching == FilterTextMatching.Exact && !input.Contains("@\""))
            {
                reasonMatchedAsText = "To search for free text, enclose the text in \"double quotes\".";
                return false;
            }

            reasonMatchedAsText = null;
            return true;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b\c becomes "a\"b\\c".
        /// </summary>
        static string TextToContainsExpression(string fuzzy)
            => '"' + fuzzy.Replace(@"\", @"\\").Replace(@"""", @"\""") + '"';

        public static bool IsStrictlyValid(string filter)
        {
            if (filter == null)
                throw new ArgumentNullException(nameof(filter));
            // Checks only that the input parses; the root rules and regex checks of
            // ToStrictExpression are not applied.
            return FilterExpressionParser.TryParse(filter).WasSuccessful;
        }

        public static string ToSqlExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                throw new ArgumentException("Expression is required");
            // Uses the exact parser, not the fuzzy fallback to text search.
            return FilterExpressionSqlFormatter.FormatAsSqlExpression(FilterExpressionParser.ParseExact(expression));
        }

        public static bool IsValidSqlExpression(string expression)
            => SqlExpressionParser.IsValid(expression);

        /// <summary>
        /// Translates a fuzzy SQL query into a strict query.
        /// </summary>
        /// <param name="query">The fuzzy query to convert.</param>
        /// <param name="select">The select expressions and labels.</param>
        /// <param name="where">The query filter expression.</param>
        /// <param name="groupBy">The group by expressions and labels.</param>
        /// <param name="having">The having filter expression.</param>
        /// <param name="orderBy">The order by expressions and labels.</param>
        /// <param name="limit">The limit to apply.</param>
        public static bool ToSliceQuery(string query, out Tuple<string, string>[] select,
                                                       out string where, out string[] groupBy,
                                                       out string having, out string[] orderBy,
                                                       out ulong? limit)
        {
            // Every out value is cleared first so the early false return leaves them all null.
            select = null;
            groupBy = null;
            having = null;
            where = null;
            limit = null;
            orderBy = null;

            if (!QueryParser.TryParse(query, out var astQuery, out var _, out var _))
                return false; // Caller should use ToStrictExpression instead.

            // An unlabeled column is named by its position among all columns. For example, an
            // unlabeled third column becomes "col2" even if the others are labeled.
            select = astQuery.Select.Columns.Select((c, i) => Tuple.Create(FilterExpressionSqlFormatter.FormatAsSqlExpression(c.Value.Expression), c.Label ?? $"col{i}")).ToArray();

            if (astQuery.Where != null)
                where = FilterExpressionSqlFormatter.FormatAsSqlExpression(astQuery.Where.Predicate);

            // OfType keeps only ExpressionGrouping entries; other grouping kinds are dropped.
            groupBy = astQuery.GroupBy?.Groupings.OfType<ExpressionGrouping>().Select(g => FilterExpressionSqlFormatter.FormatAsSqlExpression(g.Value.Expression)).ToArray();

            // On success, groupBy and orderBy are never null, while where, having and limit stay
            // null when the clause is absent.
            if (groupBy == null)
                groupBy = new string[] { };

            if (astQuery.Having != null)
                having = FilterExpressionSqlFormatter.FormatAsSqlExpression(astQuery.Having.Predicate);

            limit = astQuery.Limit?.Limit;

            // Orderings are rendered with their own ToString, not the SQL formatter.
            orderBy = astQuery.OrderBy?.Orderings.Select(o => o.ToString()).ToArray();

            if (orderBy == null)
                orderBy = new string[] { };

            return true;
        }
    }
}
