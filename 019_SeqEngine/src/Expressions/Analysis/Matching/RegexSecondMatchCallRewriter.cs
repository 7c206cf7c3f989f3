using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis.Matching;

/// <summary>
/// A pattern in the second operand turns the call into its runtime pattern form; plain text is
/// compared as a string, ignoring case when the text literals allow it.
/// </summary>
class RegexSecondMatchCallRewriter : MatchingRewriter
{
    public override SeqExpression Rewrite(SeqCallExpression lx, SeqExpressionIdentityTransformer rewriteArm)
    {
        if (lx.Operands.Length != 2)
            return base.Rewrite(lx, rewriteArm);

        var tx0 = lx.Operands[0] as SeqTextExpression;
        var tx1 = lx.Operands[1] as SeqTextExpression;

        if (IsPattern(tx1))
        {
            var rxOptions = UseCaseInsensitiveRegexMatching(tx0, tx1!.Matching) || lx.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            var rx = new Regex(tx1.Text, rxOptions | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Multiline, RegexMatchTimeout);
            return new SeqCallExpression(false, ExpressionLanguage.ToRuntimePattern(lx.OperatorName), rewriteArm.Transform(lx.Operands[0]), new SeqConstantExpression(rx));
        }

        return new SeqCallExpression(
            lx.IgnoreCase || UseCaseInsensitiveTextMatching(tx0, tx1),
            lx.OperatorName,
            rewriteArm.Transform(lx.Operands[0]),
            rewriteArm.Transform(lx.Operands[1]));
    }
}
