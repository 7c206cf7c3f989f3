/*
 * Finds call expressions in a tree: FindAll runs a fresh search, and SearchOne yields a node only
 * when it is a SeqCallExpression, leaving the traversal to the base search.
 */
using System.Collections.Generic;
using Seq.Engine.Expressions.Ast;

namespace Seq.Engine.Expressions.Analysis;

class SeqExpressionCallSearch : SeqExpressionSearch<SeqCallExpression>
{
   public static IEnumerable<SeqCallExpression> FindAll(SeqExpression expression)
   {
      var search = new SeqExpressionCallSearch();
      return search.Search(expression);
   }

   protected override IEnumerable<SeqCallExpression> SearchOne(SeqExpression expression)
   {
      if (expression is SeqCallExpression cx)
         yield return cx;
   }
}
