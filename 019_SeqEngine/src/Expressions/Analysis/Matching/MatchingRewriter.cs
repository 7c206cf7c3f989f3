using System;
using System.Linq;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis.Matching;

/// <summary>
/// Rewrites one call whose operands may hold text expressions; the default form transforms every
/// operand with the calling transformer and keeps the call as it is.
/// </summary>
abstract class MatchingRewriter
{
    public static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(1);

    public virtual SeqExpression Rewrite(SeqCallExpression lx, SeqExpressionIdentityTransformer rewriteArm)
    {
        return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, lx.Operands.Select(rewriteArm.Transform).ToArray());
    }

    /// <summary>
    /// A case-sensitive pattern keeps case. Otherwise case is ignored unless the other operand is
    /// Exact text.
    /// </summary>
    protected static bool UseCaseInsensitiveRegexMatching(SeqTextExpression? optTxt, SeqTextMatching matching)
    {
        if (matching == SeqTextMatching.RegularExpression)
            return false;

        return optTxt?.Matching != SeqTextMatching.Exact;
    }

    /// <summary>
    /// Case folding needs at least one text literal, and neither literal may be Exact.
    /// </summary>
    protected static bool UseCaseInsensitiveTextMatching(SeqTextExpression? tx0, SeqTextExpression? tx1)
    {
        if (tx0 == null && tx1 == null)
            return false;

        if (tx0 != null && tx0.Matching == SeqTextMatching.Exact)
            return false;

        return tx1?.Matching != SeqTextMatching.Exact;
    }

    protected static bool IsPattern(SeqTextExpression? tx) =>
        tx?.Matching is SeqTextMatching.RegularExpression or SeqTextMatching.RegularExpressionInsensitive;
}
