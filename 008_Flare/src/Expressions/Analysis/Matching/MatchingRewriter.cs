using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis.Matching
{
    /// <summary>
    /// Rewrites one kind of call into its runtime form. The base rewrites the operands alone and
    /// drops the case modifier.
    /// </summary>
    internal abstract class MatchingRewriter
    {
        public virtual FlareExpression Rewrite(FlareCallExpression lx, FlareExpressionTextMatchingTransformer rewriteArm, bool modifyToCI) =>
            new FlareCallExpression(lx.OperatorName, lx.Operands.Select(rewriteArm.Transform).ToArray());
    }
}
