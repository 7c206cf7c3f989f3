/*
 * Derives a compiled predicate over event-type hashes from a filter, or reports that no such
 * predicate can be built.
 */
namespace Seq.Storage.Filters.Optimization
{
    using System;
    using System.Linq.Expressions;
    using Seq.Storage.Filters.Expressions;

    static class FilterExpressionHashOptimizer
    {
        public static bool TryOptimize(FilterExpression root, out Func<uint, bool> isRelevantHash)
        {
            // SupersetSimplifier keeps only hash tests that every matching event must pass. The
            // marker means any event type may match, so no predicate is built and false is
            // returned.
            var simplifier = new SupersetSimplifier();
            var simplified =simplifier.Transform(root);
            if (simplified == SupersetSimplifier.FallThroughTrueMarker)
            {
                isRelevantHash = null;
                return false;
            }

            var converter = new SimplifiedHashLinqExpressionConverter();
            var lambda = converter.Transform(simplified);
            // The converter's own parameter must be passed to Lambda, because every comparison in
            // its tree refers to that same ParameterExpression.
            var expr = Expression.Lambda<Func<uint, bool>>(lambda, converter.HashParameter);
            isRelevantHash = expr.Compile();
            return true;
        }
    }
}
