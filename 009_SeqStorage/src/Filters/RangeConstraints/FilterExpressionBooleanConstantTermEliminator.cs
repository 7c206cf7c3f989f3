/*
 * Simplifies filters by dropping a literal true operand from two-operand And calls, tidying up
 * after range bounds are replaced with true.
 */
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.RangeConstraints
{
    class FilterExpressionBooleanConstantTermEliminator : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Simplify(FilterExpression expression)
        {
            var transform = new FilterExpressionBooleanConstantTermEliminator();
            return transform.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // Operands are simplified first, so nested true terms collapse upward. For example,
            // true And (true And X) becomes X. Only a boxed boolean true matches. When neither
            // operand is true, the base transformer handles the call.
            if (FilterLanguage.IsSameOperator("And", lx.OperatorName) && lx.Operands.Length == 2)
            {
                var operands = lx.Operands.Select(Transform).ToArray();

                var lconst = operands[0] as FilterConstantExpression;
                if (lconst != null)
                {
                    if (true.Equals(lconst.ConstantValue))
                        return operands[1];
                }

                var rconst = operands[1] as FilterConstantExpression;
                if (rconst != null)
                {
                    if (true.Equals(rconst.ConstantValue))
                        return operands[0];
                }
            }

            return base.Transform(lx);
        }
    }
}
