/*
 * Rewrites a call whose operand at a fixed position is a text literal. A pattern there is compiled
 * into a Regex constant, and the call is renamed to its runtime pattern form. Plain text at that
 * position only decides whether case is ignored.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis.Matching;

/// <summary>
/// A pattern at the given operand position turns the call into its runtime pattern form, for
/// example Replace(s, /a+/, 'b').
/// </summary>
class RegexArgMatchCallRewriter : MatchingRewriter
{
    readonly int _argIndex;

    public RegexArgMatchCallRewriter(int argIndex)
    {
        _argIndex = argIndex;
    }

    public override SeqExpression Rewrite(SeqCallExpression lx, SeqExpressionIdentityTransformer rewriteArm)
    {
        // With too few operands, or a non-text operand at the position, every operand is simply
        // transformed.
        if (lx.Operands.Length <= _argIndex || lx.Operands[_argIndex] is not SeqTextExpression tx)
            return base.Rewrite(lx, rewriteArm);

        if (!IsPattern(tx))
            return new SeqCallExpression(
                lx.IgnoreCase || tx.Matching == SeqTextMatching.Insensitive,
                lx.OperatorName,
                lx.Operands.Select(rewriteArm.Transform).ToArray());

        var rxOptions = tx.Matching == SeqTextMatching.RegularExpressionInsensitive || lx.IgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
        // Multiline lets ^ and $ match at line breaks. Each match gives up after
        // RegexMatchTimeout.
        var rx = new Regex(tx.Text, rxOptions | RegexOptions.Compiled | RegexOptions.Multiline, RegexMatchTimeout);
        var operands = lx.Operands
            .Select((o, i) => i == _argIndex ? new SeqConstantExpression(rx) : rewriteArm.Transform(o))
            .ToArray();
        // IgnoreCase is false because the case choice now lives in the Regex options.
        return new SeqCallExpression(false, ExpressionLanguage.ToRuntimePattern(lx.OperatorName), operands);
    }
}
