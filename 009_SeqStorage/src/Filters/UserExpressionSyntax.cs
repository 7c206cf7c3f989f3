/*
 * Validates and converts user-entered filter text. ToStrictExpression parses the input and returns
 * the parsed expression's string form. It falls back to a quoted text search of the whole input,
 * along with the reason, if parsing fails, the root is not acceptable, or a regular expression is
 * bad. The other methods check strict syntax, convert to SQL form and validate SQL text.
 */
namespace Seq.Storage.Filters
{
    using System;
    using Seq.Storage.Filters.Analysis;
    using Seq.Storage.Filters.Expressions;
    using Seq.Storage.Filters.Formatting;
    using Seq.Storage.Filters.RegularExpressions;
    using Seq.Storage.Queries.Parser;
    using Seq.Storage.Util.Parsing;
    using global::Serilog;
    using Sprache;

    public static class UserExpressionSyntax
    {
        public static void ToStrictExpression(string fuzzy, out string strict, out bool matchedAsText, out string reasonMatchedAsText)
        {
            // Empty or whitespace-only input throws instead of being searched as text.
            if (string.IsNullOrWhiteSpace(fuzzy))
                throw new ArgumentException("Filter is required");

            var parsed = FilterExpressionParser.TryParse(fuzzy);
            if (!parsed.WasSuccessful)
            {
                matchedAsText = true;
                strict = TextToContainsExpression(fuzzy);
                // The parser's error message becomes the reason, so the caller can show why the
                // input was taken as text.
                reasonMatchedAsText = parsed.FormatErrorMessage();
            }
            else
            {
                var filterExpression = parsed.Value;

                if (!IsValidAtRoot(fuzzy, filterExpression, out reasonMatchedAsText))
                {
                    matchedAsText = true;
                    strict = TextToContainsExpression(fuzzy);
                    // reasonMatchedAsText has already been set by IsValidAtRoot.
                    return;
                }

                // Match as free text with a warning if the query wouldn't work at runtime
                var matches = FilterExpressionRegexChecker.Check(filterExpression);
                if (matches.Length != 0)
                {
                    matchedAsText = true;
                    strict = TextToContainsExpression(fuzzy);
                    // Several regex problems are joined with spaces into one reason.
                    reasonMatchedAsText = string.Join(" ", matches);
                    return;
                }

                // Valid and runnable filter
                matchedAsText = false;
                strict = filterExpression.ToString();
                reasonMatchedAsText = null;
            }
        }

        static bool IsValidAtRoot(string input, FilterExpression filterExpression, out string reasonMatchedAsText)
        {
            // Input that starts with a parenthesis, after leading whitespace, skips the root
            // checks, so (Level) is accepted where Level alone is not.
            if (!input.TrimStart().StartsWith("("))
            {
                if (filterExpression is FilterPropertyExpression ||
                    filterExpression is FilterConstantExpression ||
                    filterExpression is FilterSubpropertyExpression)
                {
                    reasonMatchedAsText = "A property name or constant alone is not a valid filter expression.";
                    return false;
                }

                var lx = filterExpression as FilterCallExpression;
                // A call is allowed at the root only if FilterLanguage lists its operator as a
                // user-syntax root operator.
                if (lx != null && !FilterLanguage.UserSyntaxRootOperators.Contains(lx.OperatorName))
                {
                    reasonMatchedAsText = $"The `{lx.OperatorName}` operator alone is not a valid filter expression.";
                    return false;
                }
            }

            var tx = filterExpression as FilterTextExpression;
            // A simple text expression counts as intended only if the input contains ", the
            // marker for text syntax.
            if (tx != null && tx.Matching == FilterTextMatching.Simple && !input.Contains("\""))
            {
                reasonMatchedAsText = "To search for free text, enclose the text in \"double quotes\".";
                return false;
            }

            reasonMatchedAsText = null;
            return true;
        }

        static string TextToContainsExpression(string fuzzy)
        {
            // Backslashes are doubled before quotes are escaped; the other order would double the
            // backslashes added for quotes. Example: a"b\c becomes "a\"b\\c".
            return $"\"{fuzzy.Replace(@"\", @"\\").Replace("\"", "\\\"")}\"";
        }

        public static bool IsStrictlyValid(string filter)
        {
            // Only parse success is checked here; the root and regex checks of ToStrictExpression
            // do not apply.
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            var parsed = FilterExpressionParser.TryParse(filter);
            return parsed.WasSuccessful;
        }

        public static string ToSqlExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                throw new ArgumentException("Expression is required");

            var parsed = FilterExpressionParser.ParseExact(expression);
            return FilterExpressionSqlFormatter.FormatAsSqlExpression(parsed);
        }

        public static bool IsValidSqlExpression(string expression)
        {
            return SqlExpressionParser.IsValid(expression);
        }

    }
}
