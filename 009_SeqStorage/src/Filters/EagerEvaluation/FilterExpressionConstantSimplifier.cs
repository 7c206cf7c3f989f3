/*
 * Folds datetime() calls over a literal text argument into constants, so the conversion runs once
 * during transformation rather than at every evaluation.
 */
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.EagerEvaluation
{
    class FilterExpressionConstantSimplifier : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Simplify(FilterExpression root)
        {
            var simplifier = new FilterExpressionConstantSimplifier();
            return simplifier.Transform(root);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // Operands are simplified first, bottom-up, so the operand check below sees
            // already-transformed children.
            var operands = lx.Operands.Select(Transform).ToArray();
            // The operator name match ignores case, and the argument's text matching mode is not
            // checked.
            if (lx.OperatorName.ToLowerInvariant() == "datetime" && operands.Length == 1)
            {
                var ltx = operands[0] as FilterTextExpression;
                if (ltx != null)
                {
                    return new FilterConstantExpression(Compilation.Operators.DateTime(ltx.Text));
                }
            }

            return new FilterCallExpression(lx.OperatorName, operands);
        }
    }
}
