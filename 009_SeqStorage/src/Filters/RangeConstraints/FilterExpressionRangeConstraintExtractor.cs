using System;
using System.Linq;
using Seq.Storage.Filters.Analysis;
using Seq.Storage.Filters.Expressions;

namespace Seq.Storage.Filters.RangeConstraints
{
    class FilterExpressionRangeConstraintExtractor
    {
        static FilterConstantExpression ConstantTrue = new FilterConstantExpression(true);

        public static bool TryExtractRangeConstraint(
            FilterExpression expression,
            out FilterExpression withoutRangeConstraint,
            out TimeSpan? rangeStartOffsetFromNow,
            out TimeSpan? rangeEndOffsetFromNow,
            out DateTime? rangeStartAbsolute,
            out DateTime? rangeEndAbsolute)
        {
            // Every out value starts null, so a bound kind with no matching clause stays null.
            rangeEndOffsetFromNow = rangeStartOffsetFromNow = null;
            rangeEndAbsolute = rangeStartAbsolute = null;

            var timestampClauses = TimestampClauseExtractor.Extract(expression);
            // With no timestamp clause the method returns false and withoutRangeConstraint is
            // null, so callers must not use it then.
            if (timestampClauses.Length == 0)
            {
                withoutRangeConstraint = null;
                return false;
            }

            // Determine absolute start/end time from now

            // Left bounds - start and 'greater than' operations

            var bounds = timestampClauses.Where(c => c.IsLowerBound && c.Offset.HasValue);
            if (bounds.Any())
            {
                // Looking for the greatest start time to use
                // because it presents the fewest events to filter

                rangeStartOffsetFromNow = bounds.Max(c => c.Offset.Value);
            }

            // Right bounds - end and 'less than' operations

            bounds = timestampClauses.Where(c => !c.IsLowerBound && c.Offset.HasValue);
            if (bounds.Any())
            {
                // Looking for the smallest end time, but in the style of a exclusive
                // lower bound  (end time is exclusive) this results in:
                // 1) For inclusive upper bounds, using the next tick after the offset
                // 2) For exclusive upper bounds, using the offset directly

                var minOffset = bounds.Min(c => c.Offset.Value);
                // When several clauses share the minimum offset, the extra tick is added only if
                // all of them are inclusive. One exclusive clause at that value keeps the end
                // exclusive.
                var minIsInclusive = bounds
                    .Where(c => c.Offset.Value == minOffset)
                    .All(c => c.IsBoundInclusive);

                rangeEndOffsetFromNow = minIsInclusive ? minOffset.Add(TimeSpan.FromTicks(1)) : minOffset;
            }

            // Left bounds - start and 'greater than' operations

            bounds = timestampClauses.Where(c => c.IsLowerBound && c.Absolute.HasValue);
            // Offset and absolute bounds are computed independently, so both pairs may be set at
            // once.
            if (bounds.Any())
            {
                rangeStartAbsolute = bounds.Max(c => c.Absolute.Value);
            }

            // Right bounds - end and 'less than' operations

            bounds = timestampClauses.Where(c => !c.IsLowerBound && c.Absolute.HasValue);
            if (bounds.Any())
            {
                // End time is exclusive, so this results in:
                // 1) For inclusive upper bounds, using the next tick after the bound
                // 2) For exclusive upper bounds, using the bound directly

                var minBound = bounds.Min(c => c.Absolute.Value);
                var minIsInclusive = bounds
                    .Where(c => c.Absolute.Value == minBound)
                    .All(c => c.IsBoundInclusive);

                // For example, an inclusive bound at 10:00:00 becomes an exclusive end at 10:00:00
                // plus one tick (100 ns). At DateTime.MaxValue, Add throws.
                rangeEndAbsolute = minIsInclusive ? minBound.Add(TimeSpan.FromTicks(1)) : minBound;
            }

            //  Given time bound limits, we can remove them
            withoutRangeConstraint = expression;

            // && binds tighter than ||, so this reads (lower and inclusive) or (upper and
            // exclusive). Exclusive lower and inclusive upper clauses stay in the filter.
            var expressionsToRemove = timestampClauses
                .Where(c => c.IsLowerBound && c.IsBoundInclusive || !c.IsLowerBound && !c.IsBoundInclusive)
                .Select(c => c.Expression)
                .ToArray();

            withoutRangeConstraint =
                FilterExpressionNodeReplacer.Replace(
                    withoutRangeConstraint,
                    expressionsToRemove,
                    ConstantTrue);

            // If replacement results in expressions like:
            //
            //   true AND Environment = Production
            //
            // The left-hand constant should be removed.

            withoutRangeConstraint = FilterExpressionBooleanConstantTermEliminator.Simplify(withoutRangeConstraint);
            return true;
        }
    }
}
