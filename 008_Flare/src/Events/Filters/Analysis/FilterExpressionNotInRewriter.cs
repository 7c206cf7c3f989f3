/*
 * Rewrites each `_Seq_NotIn(a, b)` call into `_Seq_StrictNot(_Seq_In(a, b))`, giving the new
 * `_Seq_In` the original operand array untransformed; all other calls are walked by the identity
 * transformer, so NotIn calls are found elsewhere at any depth.
 */
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionNotInRewriter : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Rewrite(FilterExpression expression)
        {
            var rewriter = new FilterExpressionNotInRewriter();
            return rewriter.Transform(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (FilterLanguage.IsSameOperator("_Seq_NotIn", lx.OperatorName))
                return new FilterCallExpression("_Seq_StrictNot", new FilterExpression[]
                    { new FilterCallExpression("_Seq_In", lx.Operands) });
            else
                return base.Transform(lx);
        }
    }
}
