/*
 * Rewrites function calls in a query projection before formatting. `interval` becomes the query
 * interval's tick count as a decimal constant, or a call to `_Seq_Undefined` when there is no
 * interval. `count(distinct(x))` collapses into `count_distinct(x)`, and every other call goes to
 * the base identity transform.
 */
using System;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Analysis;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Queries.Native;

class QueryProjectionFormattingRewriter : SeqExpressionIdentityTransformer
{
    readonly TimeSpan? _interval;
    
    public QueryProjectionFormattingRewriter(TimeSpan? interval)
    {
        _interval = interval;
    }
    
    protected override SeqExpression Transform(SeqCallExpression lx)
    {
        if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "interval"))
        {
            if (_interval is null) return new SeqCallExpression(false, "_Seq_Undefined", Array.Empty<SeqExpression>());
            // Ticks are 100 ns units, so a one-minute interval becomes the constant 600000000.
            return new SeqConstantExpression((decimal)_interval.Value.Ticks);
        }
        
        if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "count") &&
            lx.Operands.Length == 1 && lx.Operands[0] is SeqCallExpression distinct &&
            ExpressionLanguage.IsSameOperator(distinct.OperatorName, "distinct"))
        {
            // The result is case-insensitive if either call was, and the `distinct` operands are
            // carried over as they stand.
            return new SeqCallExpression(lx.IgnoreCase || distinct.IgnoreCase, "count_distinct", distinct.Operands);
        }

        return base.Transform(lx);
    }
}
