/*
 * Migration helpers that rewrite a filter expression or a whole query so that its like and
 * not-like calls become case-insensitive. Each entry point rejects null input, returns false for
 * text with no "like" in any letter case, parses the text, applies the like-wrapping transformer
 * and formats the result back to text. A parse failure is logged as a warning and returns false
 * with a null output. The query variant applies the expression modifier to each expression the
 * query transformer hands it.
 */
using System;
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;
using Flare.Expressions.Formatting;
using Flare.Expressions.Parser;
using Flare.Queries.Analysis;
using Flare.Queries.Ast;
using Flare.Queries.Formatting;
using Flare.Queries.Parser;
using Serilog;

#nullable enable
namespace Flare.Migration
{
    public static class LikeCauseCaseSensitivity
    {
        public static bool FixExpression(string expression, out string? fixedExpression)
        {
            if (expression == null) throw new ArgumentNullException(nameof(expression));
            fixedExpression = null;

            // This skips parsing only for text with no "like" in any letter case; words such as
            // "likely" still pass the check and get parsed.
            if (!expression.Contains("like", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!FlareExpressionParser.TryParseFilter(expression, out var tree, out var error))
            {
                Log.Warning("Expression {Expression} could not be parsed for like clause case modification, {Error}",
                    expression, error);
                return false;
            }

            var transformer = new FlareExpressionLikeClauseCaseSensitivityModifier();
            FlareExpression modified = transformer.Transform(tree);
            fixedExpression = FlareExpressionFormatter.FormatExpression(modified);
            // The result is true whenever parsing succeeds, even if no call was wrapped.
            return true;
        }

        public static bool FixQuery(string query, out string? fixedQuery)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            fixedQuery = null;

            if (!query.Contains("like", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!QueryParser.TryParse(query, out var tree, out var errors, out _))
            {
                Log.Warning("Query {Query} could not be parsed for like clause case modification, {Errors}",
                    query, errors);
                return false;
            }

            var transformer = new QueryLikeClauseSensitivityModifier();
            Query modified = transformer.Transform(tree);
            fixedQuery = QueryFormatter.Format(modified);
            return true;
        }
    }

    internal class QueryLikeClauseSensitivityModifier : QueryTransformer
    {
        /// <summary>
        /// A single modifier instance is reused for every expression in the query.
        /// </summary>
        private readonly FlareExpressionLikeClauseCaseSensitivityModifier _modifier =
            new FlareExpressionLikeClauseCaseSensitivityModifier();

        protected override FlareExpression Transform(FlareExpression expression)
        {
            return _modifier.Transform(expression);
        }
    }
}
