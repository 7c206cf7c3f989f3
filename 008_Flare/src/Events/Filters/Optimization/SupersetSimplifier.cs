/*
 * Widens a filter into one built only from hash tests, two-operand And and Or, and Not over a
 * single hash, by replacing every other part with the shared true marker. Because a marker accepts
 * everything, the widened filter is true whenever the original could be. Markers are folded away
 * as they rise: And drops a marker operand and Or collapses to one, so a marker survives only as
 * the whole result, which is what TryOptimize tests for.
 */
using System;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Optimization
{
    internal class SupersetSimplifier : FilterExpressionTransformer<FilterExpression>
    {
        /// <summary>
        /// Identified by reference, not by value: an ordinary FilterConstantExpression(true) from
        /// the input is not this marker, and is itself mapped to it.
        /// </summary>
        public static readonly FilterExpression FallThroughTrueMarker = new FilterConstantExpression(true);
        
        protected override FilterExpression Transform(FilterCallExpression lx)
        {
            // Only two-operand And and Or, and a one-operand Not whose operand is a hash, are
            // kept; any other call, such as a comparison or a Not over a larger expression,
            // becomes the marker.
            if ( lx.Operands.Length == 2 )
            {
                switch ( lx.OperatorName.ToLowerInvariant() )
                {
                    case "and":
                    {
                        var left = this.Transform(lx.Operands[0]);
                        var right = this.Transform(lx.Operands[1]);
                        // Both sides unknown leaves the whole And unknown; one unknown side is
                        // dropped, so And(hash A, X) with X not hash-testable simplifies to hash
                        // A.
                        if ( ReferenceEquals(left, SupersetSimplifier.FallThroughTrueMarker) 
                             && ReferenceEquals(right, SupersetSimplifier.FallThroughTrueMarker) )
                        {
                            return SupersetSimplifier.FallThroughTrueMarker;
                        }
                        if ( ReferenceEquals(left, SupersetSimplifier.FallThroughTrueMarker) )
                        {
                            return right;
                        }
                        if ( ReferenceEquals(right, SupersetSimplifier.FallThroughTrueMarker) )
                        {
                            return left;
                        }
                        // A new node is built because either operand may have been replaced during
                        // simplification.
                        return new FilterCallExpression("And", new[] { left, right } );
                    }
                    case "or":
                    {
                        var left = this.Transform(lx.Operands[0]);
                        var right = this.Transform(lx.Operands[1]);
                        // If either branch could be true for any hash, the Or could be too, so it
                        // cannot narrow anything.
                        if ( ReferenceEquals(left, SupersetSimplifier.FallThroughTrueMarker) 
                             || ReferenceEquals(right, SupersetSimplifier.FallThroughTrueMarker) )
                        {
                            return SupersetSimplifier.FallThroughTrueMarker;
                        }
                        return new FilterCallExpression("Or", new[] { left, right } );
                    }
                    default:
                        return FallThroughTrueMarker;
                }
            }
            else if ( lx.Operands.Length == 1 && lx.OperatorName.ToLowerInvariant() == "not" 
                && lx.Operands[0] is FilterHashExpression )
            {
                // The original node is returned unchanged, since a hash operand needs no
                // simplification.
                return lx;
            }

            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterConstantExpression cx)
        {
            // Constants, including false, become the marker, which only widens the result.
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterHashExpression hx)
        {
            return hx;
        }

        protected override FilterExpression Transform(FilterPropertyExpression px)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterSubpropertyExpression spx)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterTextExpression tx)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterLambdaExpression lmx)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterParameterExpression prx)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterWildcardExpression wx)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }

        protected override FilterExpression Transform(FilterArrayExpression ax)
        {
            return SupersetSimplifier.FallThroughTrueMarker;
        }
    }
}
