/*
 * Turns a filter into a compiled predicate over a uint hash. SupersetSimplifier first replaces
 * every part that cannot be judged from a hash with a true marker.
 * SimplifiedHashLinqExpressionConverter then builds a LINQ lambda from what remains, and the
 * lambda is compiled.
 */
using System;
using System.Linq.Expressions;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.Optimization
{
    internal static class FilterExpressionHashOptimizer
    {
        public static bool TryOptimize(FilterExpression root, out Func<uint, bool> isRelevantHash)
        {
            var simplify = new SupersetSimplifier();
            var simplified = simplify.Transform(root);
            // A bare marker means nothing hash-testable remains, so no predicate is built and the
            // out value is null.
            if ( ReferenceEquals(SupersetSimplifier.FallThroughTrueMarker, simplified) )
            {   
                isRelevantHash = null;
                return false;
            }

            var linqConverter = new SimplifiedHashLinqExpressionConverter();
            var hashEval = Expression.Lambda<Func<uint, bool>>(
                linqConverter.Transform(simplified), 
                linqConverter.HashParameter);
            isRelevantHash = hashEval.Compile();
            return true;
        }
    }
}
