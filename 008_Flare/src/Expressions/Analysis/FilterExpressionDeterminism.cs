/*
 * Treats a filter as nondeterministic exactly when it contains a call to now, whose result changes
 * between evaluations.
 */
using Flare.Expressions.Ast;
using Flare.Expressions.RangeConstraints;

namespace Flare.Expressions.Analysis
{
    internal static class FilterExpressionDeterminism
    {
        public static bool IsNondeterministic(FlareExpression expression) =>
            FlareExpressionNowCallSearch.ContainsNowCall(expression);
    }
}
