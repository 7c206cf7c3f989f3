/*
 * Lets the base matching rewriter rebuild the call first, then swaps in the ignore-case runtime
 * operator when case-insensitive modification is requested.
 */
using Flare.Expressions.Ast;

#nullable enable
namespace Flare.Expressions.Analysis.Matching
{
    internal class CallCaseModificationRewriter : MatchingRewriter
    {
        public override FlareExpression Rewrite(FlareCallExpression lx, FlareExpressionTextMatchingTransformer rewriteArm, bool modifyToCI)
        {
            FlareCallExpression cl = (FlareCallExpression) base.Rewrite(lx, rewriteArm, modifyToCI);

            if (modifyToCI)
            {
                // The name comes from the original call lx, while the operands come from the
                // rewritten call cl.
                return new FlareCallExpression(
                    ExpressionLanguage.ToRuntimeIgnoreCase(lx.OperatorName),
                    cl.Operands);
            }

            return cl;
        }
    }
}
