/*
 * Finds the first `ElementAt(x, wildcard)` call in an expression, searching operands depth-first
 * from left to right. It returns null if there is none. The search goes through call operands and
 * subproperty receivers. It does not look inside lambdas or other leaf kinds.
 */
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionWildcardSearch : FilterExpressionTransformer<FilterCallExpression>
    {
        public static FilterCallExpression FindElementAtWildcard(FilterExpression fx)
        {
            var search = new FilterExpressionWildcardSearch();
            return search.Transform(fx);
        }

        protected override FilterCallExpression Transform(FilterCallExpression lx)
        {
            // For an ElementAt call whose index is not a wildcard, only the sequence is searched.
            // For example, `ElementAt(ElementAt(@A, ?), 0)` yields the inner call.
            if (FilterLanguage.IsSameOperator(lx.OperatorName, "ElementAt") && lx.Operands.Length == 2)
            {
                if (lx.Operands[1] is FilterWildcardExpression)
                    return lx;

                // base.Transform is the inherited dispatcher, so this recurses the same way as
                // Transform would.
                return base.Transform(lx.Operands[0]);
            }

            // Select is lazy, so FirstOrDefault stops searching at the first operand that yields a
            // match.
            return lx.Operands.Select(Transform).FirstOrDefault(e => e != null);
        }

        protected override FilterCallExpression Transform(FilterConstantExpression cx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterHashExpression hx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterPropertyExpression px)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterSubpropertyExpression spx)
        {
            // `ElementAt(@A, ?).Name` is found through the receiver.
            return Transform(spx.Receiver);
        }

        protected override FilterCallExpression Transform(FilterTextExpression tx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterLambdaExpression lmx)
        {
            // Wildcards that were already moved into lambda bodies are not found again, so the
            // comprehension does not repeat work.
            return null;
        }

        protected override FilterCallExpression Transform(FilterParameterExpression prx)
        {
            return null;
        }

        protected override FilterCallExpression Transform(FilterWildcardExpression wx)
        {
            return null;
        }
    }
}
