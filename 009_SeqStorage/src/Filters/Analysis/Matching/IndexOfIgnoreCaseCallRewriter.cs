/*
 * Lowers a two-operand IndexOfIgnoreCase call to `_Seq_IndexOfIgnoreCase`.
 */
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis.Matching
{
    class IndexOfIgnoreCaseCallRewriter : MatchingRewriter
    {
        public override FilterExpression Rewrite(FilterCallExpression lx, FilterExpressionTextMatchingTransformer rewriteArm)
        {
            // Any other operand count is passed to the default MatchingRewriter handling.
            if (lx.Operands.Length != 2)
                return base.Rewrite(lx, rewriteArm);

            // Transforming both operands through rewriteArm turns text operands into plain
            // constants.
            var runtimeIndexOfIgnoreCase = new FilterCallExpression("_Seq_IndexOfIgnoreCase",
                rewriteArm.Transform(lx.Operands[0]), rewriteArm.Transform(lx.Operands[1]));

            return runtimeIndexOfIgnoreCase;
        }
    }
}
