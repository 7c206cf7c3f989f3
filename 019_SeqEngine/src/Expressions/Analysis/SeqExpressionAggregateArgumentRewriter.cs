/*
 * Rewrites an expression so that each aggregate operator call has its operands passed through the
 * supplied inner transformer, while every other call goes to the identity base transformation.
 */
using System.Linq;
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Queries.Analysis;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionAggregateArgumentRewriter : SeqExpressionIdentityTransformer
{
   private readonly SeqExpressionTransformer<SeqExpression> _inner;

   public SeqExpressionAggregateArgumentRewriter(SeqExpressionTransformer<SeqExpression> inner) =>
      _inner = inner;

   protected override SeqExpression Transform(SeqCallExpression lx)
   {
      if (AggregateOperationFinder.IsAggregateOperatorCall(lx))
      {
         // Operands go straight to the inner transformer and are not revisited by this rewriter,
         // so any aggregates nested inside them are left for the inner one.
         var operands = lx.Operands
            .Select(op => _inner.Transform(op))
            .ToArray();

         return new SeqCallExpression(lx.IgnoreCase, lx.OperatorName, operands);
      }

      return base.Transform(lx);
   }
}
