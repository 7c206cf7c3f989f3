/*
 * Evaluates a ToEventType call whose single argument is literal text while the filter is being
 * analysed. The call is replaced by a decimal constant holding the text's event-type hash.
 */
using Seq.Storage.Filters.Expressions;
using Seq.Storage.Structured;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionToEventTypeEvaluator : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Evaluate(FilterExpression actual)
        {
            return new FilterExpressionToEventTypeEvaluator().Transform(actual);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (!FilterLanguage.IsSameOperator(lx.OperatorName, "ToEventType") || lx.Operands.Length != 1)
                return base.Transform(lx);

            var tx = lx.Operands[0] as FilterTextExpression;
            if (tx == null || tx.Matching == FilterTextMatching.RegularExpression ||
                tx.Matching == FilterTextMatching.RegularExpressionInsensitive)
                return base.Transform(lx);

            // The hash is stored as a decimal, the numeric form that
            // FilterExpressionEventTypeComparison requires of a constant before it rewrites an
            // EventType comparison.
            return new FilterConstantExpression((decimal) EventTypeHash.CalculateFrom(tx.Text));
        }
    }
}
