/*
 * Copies a filter expression tree node by node. Call, subproperty and lambda nodes are rebuilt
 * with their children passed through Transform, while leaf nodes are returned as the same objects
 * and so are shared with the input tree. Subclasses override one handler to rewrite a particular
 * shape and call the base handler for everything else, which still carries the walk into child
 * nodes.
 */
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionIdentityTransformer : FilterExpressionTransformer<FilterExpression>
    {
        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // A new call is built rather than changing lx, with the operator name kept and the
            // operands in their original order.
            return new FilterCallExpression(lx.OperatorName, lx.Operands.Select(Transform).ToArray());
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
            // Only the receiver is walked; the subproperty name is kept as it is.
            return new FilterSubpropertyExpression(spx.PropertyName, Transform(spx.Receiver));
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            return tx;
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            // The parameter list is reused and only the body is walked.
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
