/*
 * Base for rewriting match calls in filter expressions: by default it keeps the operator and
 * rewrites each operand through the transformer, while the helpers decide case-insensitivity from
 * the operands' text-matching modes.
 */
using Seq.Storage.Filters.Expressions;
using System.Linq;

namespace Seq.Storage.Filters.Analysis.Matching
{
    abstract class MatchingRewriter
    {
        public virtual FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
        {
            return new FilterCallExpression(lx.OperatorName, lx.Operands.Select(rewriteArm.Transform).ToArray());
        }

        /// <summary>
        /// Case-sensitive when the pattern is a plain RegularExpression or the other operand is
        /// Exact text; otherwise, a non-text operand included, insensitive.
        /// </summary>
        protected static bool UseCaseInsensitiveRegexMatching(FilterTextExpression optTxt, FilterTextMatching matching)
        {
            if (matching == FilterTextMatching.RegularExpression)
                return false;

            return optTxt?.Matching != FilterTextMatching.Exact;
        }

        /// <summary>
        /// Insensitive unless either operand is Exact text or neither is text, e.g. text compared
        /// with a property is insensitive unless that text is Exact.
        /// </summary>
        protected static bool UseCaseInsensitiveTextMatching(FilterTextExpression tx0, FilterTextExpression tx1)
        {
            if (tx0 == null && tx1 == null)
                return false;

            if (tx0 != null && tx0.Matching == FilterTextMatching.Exact)
                return false;

            return tx1?.Matching != FilterTextMatching.Exact;
        }
    }
}
