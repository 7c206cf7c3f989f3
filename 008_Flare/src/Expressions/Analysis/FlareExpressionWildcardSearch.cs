/*
 * Finds an ElementAt call whose second operand is a wildcard node and returns that call, or null.
 * Only call nodes are searched into. Every other node kind, including lambdas, arrays, objects and
 * blocks, yields null, so wildcards inside them are never found.
 */
using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    /// <summary>
    /// Finds the first ElementAt call indexed by a wildcard, such as <c>Items[?]</c>, within an
    /// operand.
    /// </summary>
    internal class FlareExpressionWildcardSearch : FlareExpressionTransformer<FlareCallExpression?>
    {
        public static FlareCallExpression? FindElementAtWildcard(FlareExpression fx) =>
            new FlareExpressionWildcardSearch().Transform(fx);

        protected override FlareCallExpression? Transform(FlareCallExpression lx)
        {
            // Operands are searched first, left to right, and the search stops at the first hit,
            // so a wildcard ElementAt nested inside a call's operands wins over the call itself.
            var inOperand = lx.Operands.Select(Transform).FirstOrDefault(e => e != null);
            if (inOperand != null)
                return inOperand;

            if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "ElementAt") || lx.Operands.Length != 2)
                return null;

            // Only a literal ? or * index matches; an index that merely contains one does not.
            return lx.Operands[1] is FlareWildcardExpression ? lx : null;
        }

        protected override FlareCallExpression? Transform(FlareConstantExpression cx) => null;
        protected override FlareCallExpression? Transform(FlarePropertyExpression px) => null;
        protected override FlareCallExpression? Transform(FlareTextExpression tx) => null;
        protected override FlareCallExpression? Transform(FlareLambdaExpression lmx) => null;
        protected override FlareCallExpression? Transform(FlareParameterExpression prx) => null;
        protected override FlareCallExpression? Transform(FlareVariableExpression variable) => null;
        protected override FlareCallExpression? Transform(FlareWildcardExpression wx) => null;
        protected override FlareCallExpression? Transform(FlareArrayExpression ax) => null;
        protected override FlareCallExpression? Transform(FlareObjectExpression ox) => null;
        protected override FlareCallExpression? Transform(FlareBlockExpression block) => null;
    }
}
