/*
 * Returns a copy of an expression in which chosen nodes are swapped for one destination node. With
 * a single source, a node matches only if it is that very instance, so an equal-looking node
 * elsewhere is kept. With an array of sources, a match is an array member. A matched node is
 * replaced whole: its children are not visited and the destination is not transformed. Unmatched
 * nodes fall back to the identity transformer, which walks their children.
 */
using System.Linq;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Analysis
{
    internal class FilterExpressionNodeReplacer : FilterExpressionIdentityTransformer
    {
        /// <summary>
        /// Set by the single-source constructor and null in the array form, which is how IsSource
        /// tells the two modes apart.
        /// </summary>
        private readonly FilterExpression   _source;
        /// <summary>
        /// Set only by the array constructor, and read only when _source is null.
        /// </summary>
        private readonly FilterExpression[] _sources;
        /// <summary>
        /// Returned for every match, so the same instance can appear at several places in the
        /// result.
        /// </summary>
        private readonly FilterExpression   _dest;

        public static FilterExpression Replace(
            FilterExpression expr, FilterExpression source, FilterExpression dest)
        {
            var rewriter = new FilterExpressionNodeReplacer(source, dest);
            return rewriter.Transform(expr);
        }

        public static FilterExpression Replace(
            FilterExpression expr, FilterExpression[] sources, FilterExpression dest)
        {
            var rewriter = new FilterExpressionNodeReplacer(sources, dest);
            return rewriter.Transform(expr);
        }

        private FilterExpressionNodeReplacer(FilterExpression[] sources, FilterExpression dest)
        {
            _sources = sources;
            _source  = null;
            _dest    = dest;
        }

        private FilterExpressionNodeReplacer(FilterExpression source, FilterExpression dest)
        {
            _source  = source;
            _sources = null;
            _dest    = dest;
        }

        /// <summary>
        /// Decides matches for every node kind below. The single source is compared by reference,
        /// while Enumerable.Contains uses the default equality comparer of the element type.
        /// </summary>
        private bool IsSource(FilterExpression expression)
        {
            if (_source != null)
                return ReferenceEquals(expression, _source);
            else
                return _sources.Contains(expression);
        }

        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            if (IsSource(lx))
                return _dest;
            else
                return base.Transform(lx);
        }

        protected override FilterExpression Transform(FilterConstantExpression cx)
        {
            if (IsSource(cx))
                return _dest;
            else
                return base.Transform(cx);
        }

        protected override FilterExpression Transform(FilterHashExpression hx)
        {
            if (IsSource(hx))
                return _dest;
            else
                return base.Transform(hx);
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            if (IsSource(px))
                return _dest;
            else
                return base.Transform(px);
        }

        protected override FilterExpression Transform(FilterSubpropertyExpression spx)
        {
            if (IsSource(spx))
                return _dest;
            else
                return base.Transform(spx);
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            if (IsSource(tx))
                return _dest;
            else
                return base.Transform(tx);
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            if (IsSource(lmx))
                return _dest;
            else
                return base.Transform(lmx);
        }

        protected override FilterExpression Transform(FilterParameterExpression prx)
        {
            if (IsSource(prx))
                return _dest;
            else
                return base.Transform(prx);
        }

        protected override FilterExpression Transform(FilterWildcardExpression wx)
        {
            if (IsSource(wx))
                return _dest;
            else
                return base.Transform(wx);
        }
    }
}
