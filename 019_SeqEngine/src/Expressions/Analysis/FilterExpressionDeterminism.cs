/*
 * Treats a filter expression as nondeterministic exactly when a now-call search finds a match in
 * it.
 */
using Seq.Engine.Expressions.Ast;
using Seq.Engine.Expressions.RangeConstraints;

namespace Seq.Engine.Expressions.Analysis;

static class FilterExpressionDeterminism
{
   public static bool IsNondeterministic(SeqExpression expression) =>
      SeqExpressionNowCallSearch.ContainsNowCall(expression);
}
