/*
 * Collects the timestamp comparison clauses found in a filter expression and turns them into a
 * time range, both as offsets from now and as absolute instants, with each end left null when no
 * clause bounds it. The clauses that the half-open range expresses exactly are then replaced by
 * the constant true, and the eliminator collapses the resulting `true and x` terms, so the caller
 * gets the range plus a residual filter.
 */
using System;
using System.Linq;
using Flare.Expressions.Analysis;
using Flare.Expressions.Ast;

namespace Flare.Expressions.RangeConstraints
{
    internal static class FilterExpressionRangeConstraintExtractor
    {
        private static readonly FlareConstantExpression ConstantTrue = new(true);

        public static bool TryExtractRangeConstraint(
            FlareExpression expression,
            out FlareExpression? withoutRangeConstraint,
            out TimeSpan? rangeStartOffsetFromNow,
            out TimeSpan? rangeEndOffsetFromNow,
            out DateTime? rangeStartAbsolute,
            out DateTime? rangeEndAbsolute)
        {
            // Each of the four range outputs stays null unless a clause of its kind is found
            // below.
            rangeEndOffsetFromNow = rangeStartOffsetFromNow = null;
            rangeEndAbsolute = rangeStartAbsolute = null;

            var rangeClauses = TimestampClauseExtractor.Extract(expression);
            // With no timestamp clauses there is no range and no residual filter, and the caller
            // keeps the original expression.
            if (rangeClauses.Length == 0)
            {
                withoutRangeConstraint = null;
                return false;
            }

            // Of several lower bounds the latest is kept, and of several upper bounds the
            // earliest, so the range is the narrowest that every clause allows.
            var lowerRelative = rangeClauses.Where(c => c.IsLowerBound && c.Offset.HasValue).ToArray();
            if (lowerRelative.Length != 0)
                rangeStartOffsetFromNow = lowerRelative.Max(c => c.Offset!.Value);

            var upperRelative = rangeClauses.Where(c => !c.IsLowerBound && c.Offset.HasValue).ToArray();
            if (upperRelative.Length != 0)
            {
                var min = upperRelative.Min(c => c.Offset!.Value);
                // Inclusive ends become exclusive ends one tick later.
                var minIsInclusive = upperRelative.Where(c => c.Offset!.Value == min).All(c => c.IsBoundInclusive);
                // Bounds of -1h inclusive and -30m exclusive give a min of -1h, so the end is -1h
                // plus one tick. If an exclusive and an inclusive clause share the minimum, All is
                // false and the narrower exclusive end wins.
                rangeEndOffsetFromNow = minIsInclusive ? min.Add(TimeSpan.FromTicks(1)) : min;
            }

            var lowerAbsolute = rangeClauses.Where(c => c.IsLowerBound && c.Absolute.HasValue).ToArray();
            if (lowerAbsolute.Length != 0)
                rangeStartAbsolute = lowerAbsolute.Max(c => c.Absolute!.Value);

            var upperAbsolute = rangeClauses.Where(c => !c.IsLowerBound && c.Absolute.HasValue).ToArray();
            if (upperAbsolute.Length != 0)
            {
                var min = upperAbsolute.Min(c => c.Absolute!.Value);
                // Same selection as the relative upper bound, applied to absolute instants.
                var minIsInclusive = upperAbsolute.Where(c => c.Absolute!.Value == min).All(c => c.IsBoundInclusive);
                rangeEndAbsolute = minIsInclusive ? min.Add(TimeSpan.FromTicks(1)) : min;
            }

            // Only inclusive lower bounds and exclusive upper bounds match a half-open
            // [start, end) range directly; the other clauses stay in the filter.
            var toReplace = rangeClauses
                .Where(c => c.IsLowerBound && c.IsBoundInclusive || !c.IsLowerBound && !c.IsBoundInclusive)
                .Select(c => c.Expression)
                .ToArray();

            // A filter such as `ts >= x and level = 'E'` becomes `true and level = 'E'` and then
            // `level = 'E'`; a filter made of a single replaced clause simplifies to the constant
            // true.
            withoutRangeConstraint = FlareExpressionBooleanConstantTermEliminator.Simplify(
                FlareExpressionNodeReplacer.Replace(expression, toReplace, ConstantTrue));
            return true;
        }
    }
}
