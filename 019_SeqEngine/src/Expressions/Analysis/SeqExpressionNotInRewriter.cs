/*
 * Rewrites each _Seq_NotIn call as _Seq_StrictNot applied to a _Seq_In call over the same
 * operands, keeping the IgnoreCase flag.
 */
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionNotInRewriter : SeqExpressionIdentityTransformer
{
    public static SeqExpression Rewrite(SeqExpression expression)
    {
        return new SeqExpressionNotInRewriter().Transform(expression);
    }

    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        // Operands are transformed first, so NotIn calls nested inside them are rewritten too. The
        // cast holds because the base returns either lx or a new call.
        var call = (SeqCallExpression)base.Transform(lx);

        // ReSharper disable once InvertIf
        if (ExpressionLanguage.IsSameOperator("_Seq_NotIn", lx.OperatorName))
        {
            return new SeqCallExpression(
                lx.IgnoreCase,
                "_Seq_StrictNot",
                new SeqExpression[]
                {
                    new SeqCallExpression(lx.IgnoreCase, "_Seq_In", call.Operands)
                });
        }

        return call;
    }
}
