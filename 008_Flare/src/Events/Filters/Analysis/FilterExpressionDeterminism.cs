/*
 * Treats a filter expression as nondeterministic when a search finds a now call anywhere in it;
 * nothing else counts.
 */
using Flare.Events.Filters.Expressions;
using Flare.Events.Filters.RangeConstraints;
namespace Flare.Events.Filters.Analysis
{
    internal static class FilterExpressionDeterminism
    {
        public static bool IsNondeterministic(FilterExpression expression)
        {
            return FilterExpressionNowCallSearch.ContainsNowCall(expression);
        }
    }
}
