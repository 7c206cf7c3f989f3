using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Folds calls of variadic operators with more than two operands into nested two-operand
    /// calls, from the right: Coalesce(a, b, c) becomes Coalesce(a, Coalesce(b, c)).
    /// </summary>
    internal class FlareExpressionVariadicCallRewriter : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Rewrite(FlareExpression expression) =>
            new FlareExpressionVariadicCallRewriter().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (lx.Operands.Length <= 2 || !ExpressionLanguage.VariadicOperators.Contains(lx.OperatorName))
                return base.Transform(lx);

            var operands = lx.Operands.Select(Transform).ToArray();
            var folded = new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, operands[^2], operands[^1]);
            for (var i = operands.Length - 3; i >= 0; --i)
                folded = new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, operands[i], folded);
            return folded;
        }
    }
}
