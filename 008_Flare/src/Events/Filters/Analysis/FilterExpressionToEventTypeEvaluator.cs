/*
 * Folds `ToEventType(text)` calls into decimal constants holding the event-type hash of the text;
 * anything else is walked unchanged. The result is a constant, the form
 * FilterExpressionEventTypeComparison looks for, so that pass only sees these calls once this one
 * has run.
 */
using Flare.Events.Filters.Expressions;
using Flare.Events.Semantics;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionToEventTypeEvaluator : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Evaluate(FilterExpression actual)
        {
            var rewriter = new FilterExpressionToEventTypeEvaluator();
            return rewriter.Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (false == FilterLanguage.IsSameOperator(lx.OperatorName, "ToEventType") ||
                lx.Operands.Length != 1)
                return base.Transform(lx);

            var tx = lx.Operands[0] as FilterTextExpression;
            // Regular-expression text, or an operand that is not text, cannot be hashed, so such
            // calls stay as they are.
            if (tx == null || tx.Matching == FilterTextMatching.RegularExpression ||
                tx.Matching == FilterTextMatching.RegularExpressionInsensitive)
                return base.Transform(lx);

            return new FilterConstantExpression((decimal) EventTypeHash.CalculateFrom(tx.Text));
        }
    }
}
