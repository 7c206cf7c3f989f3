using System.Collections.Generic;
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Queries.Analysis
{
    /// <summary>
    /// Collects every property reference in an expression, in traversal order; a property used
    /// twice appears twice.
    /// </summary>
    internal class PropertyExpressionFinder : FlareExpressionSearch<FlarePropertyExpression>
    {
        public static FlarePropertyExpression[] Find(FlareExpression expression) =>
            new PropertyExpressionFinder().Search(expression).ToArray();

        protected override IEnumerable<FlarePropertyExpression> SearchOne(FlareExpression expression)
        {
            if (expression is FlarePropertyExpression property)
                yield return property;
        }
    }
}
