/*
 * Rewrites an expression tree so that calls to the text-matching operators in a lookup table go to
 * per-operator rewriters, and any other free-text node becomes a constant holding its text. The
 * base identity transformer walks the tree and dispatches to the two overrides here.
 */
using System.Collections.Generic;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.Analysis.Matching;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionTextMatchingTransformer : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new SeqExpressionTextMatchingTransformer().Transform(expression);
    }

    /// <summary>
    /// Keys compare through the language's operator comparer, and Replace passes argument index 1
    /// to its rewriter.
    /// </summary>
    static readonly Dictionary<string, MatchingRewriter> Rewriters = new(ExpressionLanguage.OperatorComparer)
    {
        { "Contains", new RegexSecondMatchCallRewriter() },
        { "IndexOf", new RegexSecondMatchCallRewriter() },
        { "LastIndexOf", new RegexSecondMatchCallRewriter() },
        { "StartsWith", new RegexSecondMatchCallRewriter() },
        { "EndsWith", new RegexSecondMatchCallRewriter() },
        { "Equal", new SymmetricMatchCallRewriter() },
        { "NotEqual", new SymmetricMatchCallRewriter() },
        { "Replace", new RegexArgMatchCallRewriter(1) },
    };

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // The rewriter gets this transformer so it can keep walking the operands.
        if (Rewriters.TryGetValue(lx.OperatorName, out var rewriter))
            return rewriter.Rewrite(lx, this);

        return base.Transform(lx);
    }

    protected override SeqExpression Transform(SeqTextExpression tx)
    {
        return new SeqConstantExpression(tx.Text);
    }
}
