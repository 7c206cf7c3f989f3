/*
 * Collects the property references in a filter expression, in left-to-right order, with duplicates
 * kept. Call operands are flattened through SelectMany. A subproperty access reports the
 * properties of its receiver. Constants, hashes, text, lambdas, parameters and wildcards
 * contribute nothing. The result is built lazily and only materialised by the ToArray call in
 * Find.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Queries.Analysis
{
    class PropertyExpressionFinder : FilterExpressionTransformer<IEnumerable<FilterPropertyExpression>>
    {
        /// <summary>
        /// A shared empty array is returned for every leaf that holds no property reference.
        /// </summary>
        static readonly FilterPropertyExpression[] NoProperties = new FilterPropertyExpression[0];

        public static FilterPropertyExpression[] Find(FilterExpression fx)
        {
            var pef = new PropertyExpressionFinder();
            return pef.Transform(fx).ToArray();
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterCallExpression lx)
        {
            // The query is deferred; it runs once, when Find calls ToArray.
            return lx.Operands.SelectMany(Transform);
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterConstantExpression cx)
        {
            return NoProperties;
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterHashExpression hx)
        {
            return NoProperties;
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterPropertyExpression px)
        {
            return new [] {px};
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterSubpropertyExpression spx)
        {
            // A subproperty chain is reduced to its root property, so only the receiver side is
            // reported.
            return Transform(spx.Receiver);
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterTextExpression tx)
        {
            return NoProperties;
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterLambdaExpression lmx)
        {
            // Properties referenced only inside a lambda body are not reported.
            return NoProperties;
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterParameterExpression prx)
        {
            return NoProperties;
        }

        protected override IEnumerable<FilterPropertyExpression> Transform(FilterWildcardExpression wx)
        {
            return NoProperties;
        }
    }
}
