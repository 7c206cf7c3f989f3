/*
 * Rewrites a filter tree bottom-up and drops a literal `true` from any two-operand `And`, keeping
 * the other operand. Calls that don't match that shape go to the base identity transformer.
 */
using System.Linq;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.RangeConstraints
{
    /// <summary>
    /// Rewrites a <see cref="FilterExpression"/> by simplifying conjunctions involving
    /// true constants to their other operand.
    /// <para/>
    /// E.g., `true && b` -> `b`
    /// </summary>
    internal class FilterExpressionBooleanConstantTermEliminator : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Simplify(FilterExpression expression)
        {
            var v = new FilterExpressionBooleanConstantTermEliminator();
            return v.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (FilterLanguage.IsSameOperator("And", lx.OperatorName) &&
                lx.Operands.Length == 2)
            {
                // Operands are simplified first, so `true && (true && b)` collapses all the way to
                // `b`.
                var transformedOperands = lx.Operands.Select(Transform).ToArray();

                if (transformedOperands[0] is FilterConstantExpression constOp1)
                {
                    // Only a boolean `true` matches. A `false` constant or a string "true" is left
                    // alone. If both operands are `true`, the second one is returned.
                    if (true.Equals(constOp1.ConstantValue))
                        return transformedOperands[1];
                }

                if (transformedOperands[1] is FilterConstantExpression constOp2)
                {
                    if (true.Equals(constOp2.ConstantValue))
                        return transformedOperands[0];
                }
            }

            // This is also reached when an `And` has no `true` operand. In that case the base is
            // given the original call, not the operands transformed above.
            return base.Transform(lx);
        }
    }
}
