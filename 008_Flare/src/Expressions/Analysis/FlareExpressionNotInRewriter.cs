/*
 * Rewrites each _Seq_NotIn call as _Seq_StrictNot applied to a _Seq_In call with the same
 * operands.
 */
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    internal class FlareExpressionNotInRewriter : FlareExpressionIdentityTransformer
    {
        public static FlareExpression Rewrite(FlareExpression expression) =>
            new FlareExpressionNotInRewriter().Transform(expression);

        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            if (ExpressionLanguage.IsSameOperator("_Seq_NotIn", lx.OperatorName))
            {
                // The operands are transformed first, so NotIn calls nested within them are
                // rewritten too.
                var inner = (FlareCallExpression)base.Transform(lx);
                // IgnoreCase is carried only to the inner _Seq_In call.
                return new FlareCallExpression("_Seq_StrictNot", new FlareCallExpression(lx.IgnoreCase, "_Seq_In", inner.Operands));
            }

            return base.Transform(lx);
        }
    }
}
