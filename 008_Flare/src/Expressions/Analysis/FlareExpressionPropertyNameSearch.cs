/*
 * Collects each property name referenced anywhere in an expression tree by plugging a per-node
 * test into the shared tree search, then removes repeated names.
 */
using System.Collections.Generic;
using System.Linq;
using Flare.Expressions.Ast;

namespace Flare.Expressions.Analysis
{
    internal class FlareExpressionPropertyNameSearch : FlareExpressionSearch<string>
    {
        public static IEnumerable<string> FindAll(FlareExpression expression)
        {
            var search = new FlareExpressionPropertyNameSearch();
            // Distinct keeps the first occurrence of each name, so names stay in pre-order search
            // order.
            return search.Search(expression).Distinct();
        }

        protected override IEnumerable<string> SearchOne(FlareExpression expression)
        {
            if (expression is FlarePropertyExpression property)
                yield return property.PropertyName;
        }
    }
}
