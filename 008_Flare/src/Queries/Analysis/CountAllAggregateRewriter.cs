/*
 * Replaces each count(*) call anywhere in an expression tree with count(true), keeping the call's
 * ignore-case flag and operator name as written.
 */
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Rewrites count(*) into count(true).
    /// </summary>
    internal class CountAllAggregateRewriter: FlareExpressionIdentityTransformer
    {
        /// <summary>
        /// Boxed once, and shared through the single ConstantTrue node by every rewritten call.
        /// </summary>
        public static readonly object ConstantTrueValue = true;

        private static readonly FlareConstantExpression ConstantTrue =
            new FlareConstantExpression(ConstantTrueValue);

        public static FlareExpression Rewrite(FlareExpression expression)
        {
            return new CountAllAggregateRewriter().Transform(expression);
        }

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            // Only count with exactly one operand that is the Every wildcard is rewritten. The
            // name is compared through IsSameOperator. count(x), count() and two-operand forms
            // fall through to the base transform.
            if (!ExpressionLanguage.IsSameOperator(lx.OperatorName, "count") ||
                (lx.Operands.Length != 1 || (lx.Operands[0] as FlareWildcardExpression)?.Wildcard != FlareExpressionWildcard.Every))
                return base.Transform(lx);
            return new FlareCallExpression(lx.IgnoreCase, lx.OperatorName, new FlareExpression[] { ConstantTrue });
        }
    }
}
