/*
 * Rewrites two-operand comparisons where either side is a pattern literal. The pattern is moved to
 * the right, anchored to the whole value, and compiled into a Regex constant under the runtime
 * pattern operator. Without a pattern, text literals only set case-insensitivity.
 */
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis.Matching;

/// <summary>
/// For comparisons: a pattern on either side is moved to the second operand and must match the
/// whole value.
/// </summary>
class SymmetricMatchCallRewriter : MatchingRewriter
{
    public override SeqExpression Rewrite(SeqCallExpression lx, SeqExpressionIdentityTransformer rewriteArm)
    {
        if (lx.Operands.Length != 2)
            return base.Rewrite(lx, rewriteArm);

        var tx0 = lx.Operands[0] as SeqTextExpression;
        var tx1 = lx.Operands[1] as SeqTextExpression;

        if (IsPattern(tx0) || IsPattern(tx1))
        {
            // Swaps the operands and recurses once. After the swap the pattern sits on the right,
            // so the branch below is taken.
            if (!IsPattern(tx1))
                return Rewrite(new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, lx.Operands[1], lx.Operands[0]), rewriteArm);

            var rxOptions = UseCaseInsensitiveRegexMatching(tx0, tx1!.Matching) || lx.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // Anchoring with ^(?:...)$ makes /a|b/ match only the whole values a or b, not text
            // that merely contains them.
            var patternRx = new Regex("^(?:" + tx1.Text + ")$", rxOptions | RegexOptions.ExplicitCapture, RegexMatchTimeout);
            return new SeqCallExpression(false, ExpressionLanguage.ToRuntimePattern(lx.OperatorName), rewriteArm.Transform(lx.Operands[0]), new SeqConstantExpression(patternRx));
        }

        return new SeqCallExpression(
            lx.IgnoreCase || UseCaseInsensitiveTextMatching(tx0, tx1),
            lx.OperatorName,
            rewriteArm.Transform(lx.Operands[0]),
            rewriteArm.Transform(lx.Operands[1]));
    }
}
