/*
 * Lowers text-matching operators into their runtime forms. Operator names found in Rewriters are
 * passed to the matching rewriter together with this transformer, so the rewriter can transform
 * operands through it. Any text expression that is still left is turned into a plain constant of
 * its text.
 */
using System.Collections.Generic;
using Seq.Storage.Filters.Analysis.Matching;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionTextMatchingTransformer : FilterExpressionIdentityTransformer
    {
        /// <summary>
        /// Lookups use FilterLanguage.OperatorComparer. These rewriter instances are static, so
        /// every transformer and every call shares them.
        /// </summary>
        static readonly Dictionary<string, MatchingRewriter> Rewriters = new Dictionary<string, MatchingRewriter>(FilterLanguage.OperatorComparer)
        {
            {"Contains", new RegexSecondMatchCallRewriter()},
            {"IndexOf", new RegexSecondMatchCallRewriter()},
            {"IndexOfIgnoreCase", new IndexOfIgnoreCaseCallRewriter()},
            {"StartsWith", new RegexSecondMatchCallRewriter()},
            {"EndsWith", new RegexSecondMatchCallRewriter()},
            {"Equal", new SymmetricMatchCallRewriter()},
            {"NotEqual", new SymmetricMatchCallRewriter()}
        };

        public static FilterExpression Rewrite(FilterExpression expression)
        {
            var transformer = new FilterExpressionTextMatchingTransformer();
            return transformer.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            MatchingRewriter rewriter;
            if (!Rewriters.TryGetValue(lx.OperatorName, out rewriter))
                return base.Transform(lx);

            // Passing this as rewriteArm lets the rewriter recurse into operands with the same
            // rules, including the text-to-constant step below.
            return rewriter.Rewrite(lx, this);
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            // The text's matching mode is dropped here. Regex and case handling must already have
            // been applied by a rewriter.
            return new FilterConstantExpression(tx.Text);
        }
    }
}
