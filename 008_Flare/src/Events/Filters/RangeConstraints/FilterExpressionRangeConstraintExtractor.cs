/*
 * Pulls the Timestamp range out of a filter. Clauses found by TimestampClauseExtractor are merged
 * into at most one start and one end for bounds relative to now, and one of each for absolute
 * bounds, with ends made exclusive. Some of those clauses are then replaced with true and the
 * filter is simplified, so the caller gets both the range and the rest of the filter to evaluate
 * per event.
 */
using System;
using System.Linq;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Expressions;

namespace Flare.Events.Filters.RangeConstraints
{
    internal class FilterExpressionRangeConstraintExtractor
    {
        private static readonly FilterConstantExpression ConstantTrue = new FilterConstantExpression(true);

        public static bool TryExtractRangeConstraint(
            FilterExpression expression,
            out FilterExpression withoutRangeConstraint,
            out TimeSpan? rangeStartOffsetFromNow,
            out TimeSpan? rangeEndOffsetFromNow,
            out DateTime? rangeStartAbsolute,
            out DateTime? rangeEndAbsolute)
        {
            // All range outputs start null, so a bound kind with no clause stays null, and on
            // failure every output is null.
            rangeEndOffsetFromNow = rangeStartOffsetFromNow = null;
            rangeEndAbsolute = rangeStartAbsolute = null;
            var rangeClauses = TimestampClauseExtractor.Extract(expression);
            // No usable clause under the top-level And chain means there is no range to extract.
            if ( rangeClauses.Length == 0 )
            {
                withoutRangeConstraint = null;
                return false;
            }

            // Of several relative lower bounds the latest is kept, so the range is the narrowest
            // that every clause allows.
            var lowerRelativeBounds = rangeClauses
                .Where(c => c.IsLowerBound && c.Offset.HasValue);
            if ( lowerRelativeBounds.Any() )
            {
                rangeStartOffsetFromNow = lowerRelativeBounds
                    .Max(c => c.Offset.Value);
            }

            var upperRelativeBounds = rangeClauses
                .Where(c => !c.IsLowerBound && c.Offset.HasValue);
            if ( upperRelativeBounds.Any() )
            {
                var minOffset = upperRelativeBounds
                    .Min(c => c.Offset.Value);
                    
                // The end bound is treated as inclusive only if every clause at that minimum is
                // inclusive; one exclusive clause at the same value makes the end exclusive.
                var minIsInclusive = upperRelativeBounds
                    .Where(c => c.Offset.Value == minOffset)
                    .All(c => c.IsBoundInclusive);
                    
                // Ends are made exclusive: Timestamp <= Now() - 1h alone gives an end of -1h plus
                // one tick, while also having Timestamp < Now() - 1h keeps the end at exactly -1h.
                rangeEndOffsetFromNow = minIsInclusive ? minOffset.Add(TimeSpan.FromTicks(1)) : minOffset;
            }
            
            var lowerAbsoluteBounds = rangeClauses
                .Where(c => c.IsLowerBound && c.Absolute.HasValue);
            if ( lowerAbsoluteBounds.Any() )
            {
                rangeStartAbsolute = lowerAbsoluteBounds
                    .Max(c => c.Absolute.Value);
            }

            var upperAbsoluteBounds = rangeClauses
                .Where(c => !c.IsLowerBound && c.Absolute.HasValue);
            if ( upperAbsoluteBounds.Any() )
            {
                var min = upperAbsoluteBounds
                    .Min(c => c.Absolute.Value);
                    
                var minIsInclusive = upperAbsoluteBounds
                    .Where(c => c.Absolute.Value == min)
                    .All(c => c.IsBoundInclusive);
                    
                // Absolute ends follow the same rule: an inclusive end at a given DateTime becomes
                // the next tick, exclusive.
                rangeEndAbsolute = minIsInclusive ? min.Add(TimeSpan.FromTicks(1)) : min;
            }

            withoutRangeConstraint = expression;
            // Only lower bounds that are inclusive and upper bounds that are exclusive become
            // true; an exclusive start or an inclusive end stays in the returned filter to be
            // evaluated as before.
            var toReplace = rangeClauses.Where(c => (c.IsLowerBound && c.IsBoundInclusive) || (!c.IsLowerBound && !c.IsBoundInclusive))
                .Select(c => c.Expression)
                .ToArray();

            withoutRangeConstraint = FilterExpressionNodeReplacer.Replace(
                withoutRangeConstraint,
                toReplace,
                ConstantTrue);
                
            withoutRangeConstraint = FilterExpressionBooleanConstantTermEliminator.Simplify(withoutRangeConstraint);
            return true;
        }
    }
}
