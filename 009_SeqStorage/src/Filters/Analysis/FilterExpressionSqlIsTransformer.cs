/*
 * Rewrites `_Seq_Is` calls into dedicated null checks. `_Seq_Is(x, null)` becomes
 * `_Seq_IsNull(x)`. `_Seq_Is(x, f(null))`, where f is any one-operand call, becomes
 * `_Seq_IsNotNull(x)`. Every other call goes to the base identity transformer.
 */
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionSqlIsTransformer : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            return new FilterExpressionSqlIsTransformer().Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // The operator name is lowercased before the comparison, and only two-operand calls
            // qualify.
            if (FilterLanguage.IsSameOperator(lx.OperatorName.ToLowerInvariant(), "_Seq_Is") && lx.Operands.Length == 2)
            {
                var constant = lx.Operands[1] as FilterConstantExpression;
                if (constant != null)
                {
                    // A non-null constant such as `_Seq_Is(x, 5)` is not rewritten.
                    if (constant.ConstantValue == null)
                        return new FilterCallExpression("_Seq_IsNull", new[] { lx.Operands[0] });
                    return base.Transform(lx);
                }
                // The inner call's operator name is not checked. Only its single operand, a null
                // constant, decides the rewrite.
                var isNotNull = lx.Operands[1] as FilterCallExpression;
                if (isNotNull == null || isNotNull.Operands.Length != 1)
                    return base.Transform(lx);
                constant = isNotNull.Operands[0] as FilterConstantExpression;
                if (constant == null || constant.ConstantValue != null)
                    return base.Transform(lx);
                return new FilterCallExpression("_Seq_IsNotNull", new[] { lx.Operands[0] });
            }
            return base.Transform(lx);
        }
    }
}
