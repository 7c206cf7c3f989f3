/*
 * Transforms an expression tree and wraps each call whose operator matches _Seq_Like or
 * _Seq_NotLike in a _Seq_CI call, returning other calls as the base transform produced them.
 */
using Flare.Expressions;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

#nullable enable
namespace Flare.Migration
{
    internal class FlareExpressionLikeClauseCaseSensitivityModifier : FlareExpressionIdentityTransformer
    {
        protected override FlareExpression Transform(FlareCallExpression lx)
        {
            // The base transform runs first, so the operator check sees the call after its own
            // rebuilding.
            FlareCallExpression cl = (FlareCallExpression)base.Transform(lx);
            if (ExpressionLanguage.IsSameOperator(cl.OperatorName, "_Seq_Like") ||
                ExpressionLanguage.IsSameOperator(cl.OperatorName, "_Seq_NotLike"))
            {
                return new FlareCallExpression("_Seq_CI", new FlareExpression[] { cl });
            }

            return cl;
        }
    }
}
