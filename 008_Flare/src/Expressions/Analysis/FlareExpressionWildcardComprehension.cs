/*
 * Rewrites a comparison that has exactly one side containing ElementAt with a ? or * index into a
 * call over the collection with a one-parameter lambda. FlareExpressionWildcardSearch finds the
 * indexed call, FlareExpressionNodeReplacer puts a fresh parameter in its place, and the
 * comparison is rebuilt as the lambda body. The result is transformed again so that remaining
 * wildcards are also expanded.
 */
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Turns a comparison over <c>Items[?]</c> or <c>Items[*]</c> into Some or Every over Items
    /// with a lambda that makes the comparison for one element.
    /// </summary>
    internal class FlareExpressionWildcardComprehension : FlareExpressionIdentityTransformer
    {
        /// <summary>
        /// Gives each lambda made by this instance a distinct name, p0, p1 and so on, so that
        /// nested lambdas never bind the same name.
        /// </summary>
        private int _nextParameter;

        public static FlareExpression Expand(FlareExpression root) =>
            new FlareExpressionWildcardComprehension().Transform(root);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (!ExpressionLanguage.WildcardComparators.Contains(lx.OperatorName) || lx.Operands.Length is < 1 or > 2)
                return base.Transform(lx);

            var wildcardOnFirstOperand = FlareExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[0]);
            var wildcardOnSecondOperand = lx.Operands.Length == 2 ? FlareExpressionWildcardSearch.FindElementAtWildcard(lx.Operands[1]) : null;

            // Wildcards on both sides, or none, are left as they are.
            if (wildcardOnFirstOperand != null == (wildcardOnSecondOperand != null))
                return base.Transform(lx);

            var haystack = wildcardOnFirstOperand != null ? lx.Operands[0] : lx.Operands[1];
            var wildcard = (wildcardOnFirstOperand ?? wildcardOnSecondOperand)!;
            var parameter = new FlareParameterExpression("p" + _nextParameter++);
            var parameterized = FlareExpressionNodeReplacer.Replace(haystack, wildcard, parameter);

            FlareExpression[] operands;
            if (lx.Operands.Length == 1)
                operands = new[] { parameterized };
            else
                operands = wildcardOnFirstOperand != null ? new[] { parameterized, lx.Operands[1] } : new[] { lx.Operands[0], parameterized };

            var lambda = new FlareLambdaExpression(new[] { parameter }, new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, operands));
            var wc = ((FlareWildcardExpression)wildcard.Operands[1]).Wildcard;
            // Items[?] = 1 becomes the operator mapped from Some, over Items, with p0 => p0 = 1.
            // Running Transform on that result expands any wildcard still in Items or in the body.
            return Transform(new FlareCallExpression(ExpressionLanguage.ToRuntimeWildcardOperator(wc), wildcard.Operands[0], lambda));
        }
    }
}
