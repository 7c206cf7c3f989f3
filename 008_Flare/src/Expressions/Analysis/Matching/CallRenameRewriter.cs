/*
 * Rewrites a call by running it through the base matching rewriter and then replacing its operator
 * name with the fixed runtime name supplied at construction.
 */
using System;
using Flare.Expressions.Ast;

#nullable enable
namespace Flare.Expressions.Analysis.Matching
{
    internal class CallRenameRewriter : MatchingRewriter
    {
        private readonly string _runtimeOperatorName;

        public CallRenameRewriter(string runtimeOperatorName)
        {
            _runtimeOperatorName = runtimeOperatorName ?? throw new ArgumentNullException(nameof(runtimeOperatorName));
        }

        public override FlareExpression Rewrite(FlareCallExpression lx, FlareExpressionTextMatchingTransformer rewriteArm, bool modifyToCI)
        {
            // Case modification is not supported for renamed calls, so asking for it throws
            // instead of returning a call.
            if (modifyToCI)
            {
                throw new InvalidOperationException("Attempt to case-modify `" + lx.OperatorName + "`.");
            }

            // False is passed so the base never applies case modification here.
            FlareCallExpression cl = (FlareCallExpression) base.Rewrite(lx, rewriteArm, false);

            return new FlareCallExpression(
                _runtimeOperatorName,
                cl.Operands);
        }
    }
}
