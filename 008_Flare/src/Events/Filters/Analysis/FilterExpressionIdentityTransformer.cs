/*
 * Base rewriter that copies an expression tree. Call, array, subproperty and lambda nodes are
 * rebuilt around transformed children. Leaf nodes (constants, hashes, properties, text,
 * parameters, wildcards) are returned as the same instance. A subclass overrides the overload for
 * the node kind it rewrites and falls back to base for everything else, so it still reaches
 * matches nested anywhere in the tree.
 */
using System.Linq;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionIdentityTransformer : FilterExpressionTransformer<FilterExpression>
    {
        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // Each operand goes back through Transform, so subclass overrides apply to nested
            // calls too; the operator name is kept unchanged.
            return new FilterCallExpression(lx.OperatorName, lx.Operands.Select(Transform).ToArray());
        }

        protected override FilterExpression Transform(FilterArrayExpression ax)
        {
            return new FilterArrayExpression(ax.Elements.Select(Transform).ToArray());
        }

        protected override FilterExpression Transform(FilterConstantExpression cx)
        {
            return cx;
        }

        protected override FilterExpression Transform(FilterHashExpression hx)
        {
            return hx;
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            return px;
        }

        protected override FilterExpression Transform(FilterSubpropertyExpression spx)
        {
            return new FilterSubpropertyExpression(spx.PropertyName, Transform(spx.Receiver));
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            return tx;
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            // The parameter list is reused; only the body is transformed.
            return new FilterLambdaExpression(lmx.Parameters, Transform(lmx.Body));
        }

        protected override FilterExpression Transform(FilterParameterExpression prx)
        {
            return prx;
        }

        protected override FilterExpression Transform(FilterWildcardExpression wx)
        {
            return wx;
        }
    }
}
