/*
 * Desugars three shorthands: a bare interval() becomes the configured interval as a tick-count
 * constant, or a _Seq_Undefined call when none was given; count(distinct(x)) collapses into
 * count_distinct(x); and names() becomes distinct over the Keys of the built-in Properties
 * property.
 */
using System.Linq;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Time;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionAggregateDesugaringRewriter : SeqExpressionIdentityTransformer
{
   private readonly Duration? _interval;

   public SeqExpressionAggregateDesugaringRewriter(Duration? interval)
   {
      _interval = interval;
   }

   protected override SeqExpression Transform(SeqCallExpression lx)
   {
      if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "interval") && lx.Operands.Length == 0)
      {
         if (!_interval.HasValue)
            return new SeqCallExpression(false, "_Seq_Undefined");

         return new SeqConstantExpression(_interval.Value.Ticks);
      }
      if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "count") && lx.Operands.Length == 1 &&
          lx.Operands[0] is SeqCallExpression cx &&
          ExpressionLanguage.IsSameOperator(cx.OperatorName, "distinct"))
      {
         // The result is case-insensitive if either call was, and the inner operands go back
         // through this rewriter so shorthands nested inside them are desugared as well.
         return new SeqCallExpression(lx.IgnoreCase || cx.IgnoreCase, "count_distinct",
            cx.Operands.Select(op => Transform(op)).ToArray());
      }

      if (ExpressionLanguage.IsSameOperator(lx.OperatorName, "names") && lx.Operands.Length == 0)
      {
         return new SeqCallExpression(lx.IgnoreCase, "distinct",
            new SeqCallExpression(false, "Keys", new SeqPropertyExpression("Properties", true)));
      }

      return base.Transform(lx);
   }
}
