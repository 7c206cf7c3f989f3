/*
 * Rewrites a LINQ expression tree so that each reference to a parameter in one list becomes the
 * parameter at the same position in a second list. Parameters in neither list stay as they are.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

#pragma warning disable CS1591

namespace Flare.Events.Filters.Compilation
{
    internal class ParameterReplacementVisitor : ExpressionVisitor
    {
        readonly ParameterExpression[] _from;
        readonly ParameterExpression[] _to;

        public ParameterReplacementVisitor(ParameterExpression[] from, ParameterExpression[] to)
        {
            if (from == null)
                throw new ArgumentNullException("from");
            if (to == null)
                throw new ArgumentNullException("to");
            // Pairs are matched by position, so the two lists must have equal length.
            if (from.Length != to.Length)
                throw new InvalidOperationException("Mismatched parameter lists");

            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            for (int i = 0; i < _from.Length; i++)
            {
                // Matches by reference, and if a parameter appears twice the first entry wins.
                if (node == _from[i])
                    return _to[i];
            }

            return node;
        }
    }
}
