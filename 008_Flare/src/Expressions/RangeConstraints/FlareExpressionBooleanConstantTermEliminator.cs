/*
 * Rewrites an expression so that any two-operand And with a constant true on either side is
 * replaced by its other side, working bottom-up, while all other nodes go through the identity
 * base transformer.
 */
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Expressions.RangeConstraints
{
    /// <summary>
    /// Simplifies conjunctions with a true constant to their other operand, e.g. `true and b`
    /// becomes `b`.
    /// </summary>
    internal class FlareExpressionBooleanConstantTermEliminator : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Simplify(FlareExpression expression) =>
            new FlareExpressionBooleanConstantTermEliminator().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (ExpressionLanguage.IsSameOperator("And", lx.OperatorName) && lx.Operands.Length == 2)
            {
                // Operands are simplified first, so `(true and true) and b` reduces to `b`: the
                // inner call becomes true, and then the outer call drops it.
                var operands = lx.Operands.Select(Transform).ToArray();
                if (operands[0] is FlareConstantExpression c0 && true.Equals(c0.ConstantValue))
                    return operands[1];
                if (operands[1] is FlareConstantExpression c1 && true.Equals(c1.ConstantValue))
                    return operands[0];
                return new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, operands);
            }

            return base.Transform(lx);
        }
    }
}
