using System.Linq;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    /// <summary>
    /// If a tree contains an array-typed expression tree node where each element
    /// is constant, this replaces the tree node with a constant that is just that array.
    /// It does this recursively. 
    /// </summary>
    class FilterExpressionConstantArrayEvaluator : FilterExpressionIdentityTransformer
    {
        public static FilterExpression Evaluate(FilterExpression expression)
        {
            FilterExpressionConstantArrayEvaluator evaluator = new FilterExpressionConstantArrayEvaluator();
            return evaluator.Transform(expression);
        }

        protected override FilterExpression Transform(FilterArrayExpression ax)
        {
            // Only arrays whose elements are all constants collapse into one constant; otherwise
            // the base transform descends into the elements, so nested constant arrays are folded
            // first.
            if (ax.Elements.All(el => el is FilterConstantExpression))
            {
                return new FilterConstantExpression(ax.Elements.Cast<FilterConstantExpression>()
                                                               .Select(ce => ce.ConstantValue)
                                                               .ToArray(), null);
            }

            return base.Transform(ax);
        }
    }
}
