/*
 * Rewrites SQL-style `_Seq_Is` comparisons against null into dedicated null tests, and leaves all
 * other calls to the identity transformer.
 */
using Flare.Events.Filters.Expressions;
using Dict = System.Collections.Generic.Dictionary<string, Flare.Events.Filters.Analysis.Matching.MatchingRewriter>;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionSqlIsTransformer : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            return new FilterExpressionSqlIsTransformer().Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (false == FilterLanguage.IsSameOperator(lx.OperatorName.ToLowerInvariant(), "_Seq_Is") ||
                lx.Operands.Length != 2)
                return base.Transform(lx);

            // `_Seq_Is(x, null)` becomes `_Seq_IsNull(x)`; a non-null constant on the right leaves
            // the call unchanged.
            var cx = lx.Operands[1] as FilterConstantExpression;
            if (cx != null)
            {
                if (cx.ConstantValue != null)
                    return base.Transform(lx);

                return new FilterCallExpression("_Seq_IsNull", new [] { lx.Operands[0] });
            }

            // The right side may instead be a call with one operand wrapping a null constant,
            // whatever its operator name; that form becomes `_Seq_IsNotNull(x)`.
            var callToScalar = lx.Operands[1] as FilterCallExpression;
            if (callToScalar == null || callToScalar.Operands.Length != 1)
                return base.Transform(lx);

            cx = callToScalar.Operands[0] as FilterConstantExpression;
            if (cx == null || cx.ConstantValue != null)
                return base.Transform(lx);

            return new FilterCallExpression("_Seq_IsNotNull", new[] { lx.Operands[0] });
        }
    }
}
