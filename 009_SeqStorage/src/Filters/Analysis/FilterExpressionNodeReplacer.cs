/*
 * Replaces chosen nodes of a filter expression tree with one replacement node and leaves all other
 * nodes to the base identity transformer. The static Replace methods build a replacer that holds
 * either one source node or an array of them. Every Transform override asks IsSource first. A
 * match returns _dest as is, without visiting the matched node's children, and anything else goes
 * to base.Transform.
 */
using System;
using System.Linq;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.Analysis
{
    class FilterExpressionNodeReplacer : FilterExpressionIdentityTransformer
    {
        /// <summary>
        /// Exactly one of _source and _sources is set, depending on which constructor ran. _dest is
        /// returned for every match, so that same instance can appear many times in the result.
        /// </summary>
        readonly FilterExpression _source, _dest;
        readonly FilterExpression[] _sources;

        /// <summary>
        /// A single source is matched by reference, so a distinct node that is structurally equal
        /// to source is not replaced.
        /// </summary>
        public static FilterExpression Replace(FilterExpression expr, FilterExpression source, FilterExpression dest)
        {
            var replacer = new FilterExpressionNodeReplacer(source, dest);
            return replacer.Transform(expr);
        }

        /// <summary>
        /// Each array entry is matched with Enumerable.Contains, which uses the element type's
        /// Equals rather than plain reference identity.
        /// </summary>
        public static FilterExpression Replace(FilterExpression expr, FilterExpression[] sources, FilterExpression dest)
        {
            var replacer = new FilterExpressionNodeReplacer(sources, dest);
            return replacer.Transform(expr);
        }

        FilterExpressionNodeReplacer(FilterExpression[] sources, FilterExpression dest)
        {
            _sources = sources;
            _source = null;
            _dest = dest;
        }

        FilterExpressionNodeReplacer(FilterExpression source, FilterExpression dest)
        {
            _source = source;
            _sources = null;
            _dest = dest;
        }

        /// <summary>
        /// The single source has priority. If the single-source constructor got a null source, this
        /// falls through to the null array, so that source must not be null.
        /// </summary>
        bool IsSource(FilterExpression expression)
        {
            if (_source != null)
                return ReferenceEquals(expression, _source);
            return _sources.Contains(expression);
        }

        /// <summary>
        /// Call nodes are tested before descending. For example, replacing an ElementAt call with a
        /// parameter swaps out the whole call, including its operands.
        /// </summary>
        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (IsSource(lx))
                return _dest;
            return base.Transform(lx);
        }

        protected override FilterExpression Transform(FilterConstantExpression cx)
        {
            if (IsSource(cx))
                return _dest;
            return base.Transform(cx);
        }

        protected override FilterExpression Transform(FilterHashExpression hx)
        {
            if (IsSource(hx))
                return _dest;
            return base.Transform(hx);
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            if (IsSource(px))
                return _dest;
            return base.Transform(px);
        }

        protected override FilterExpression Transform(FilterSubpropertyExpression spx)
        {
            if (IsSource(spx))
                return _dest;
            return base.Transform(spx);
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            if (IsSource(tx))
                return _dest;
            return base.Transform(tx);
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            if (IsSource(lmx))
                return _dest;
            return base.Transform(lmx);
        }

        protected override FilterExpression Transform(FilterParameterExpression prx)
        {
            if (IsSource(prx))
                return _dest;
            return base.Transform(prx);
        }

        protected override FilterExpression Transform(FilterWildcardExpression wx)
        {
            if (IsSource(wx))
                return _dest;
            return base.Transform(wx);
        }
    }
}
