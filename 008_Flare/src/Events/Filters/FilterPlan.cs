/*
 * FilterPlan extends the single-event predicate with the data a caller needs before evaluating
 * events one by one: the rewritten expression, a test for event type relevance, and an optional
 * time range with a narrower predicate for use inside that range. The range can be given relative
 * to a caller-supplied now, as absolute dates, or both. TryApplyRangeConstraint intersects these
 * with the caller's own bounds. When it succeeds, the caller gets tightened bounds and the
 * predicate that holds only within them.
 */
using System;
using System.Diagnostics;
using Flare.Events.Filters.Analysis;
using Flare.Events.Filters.Compilation;
using Flare.Events.Filters.Costing;
using Flare.Events.Filters.EagerEvaluation;
using Flare.Events.Filters.Expressions;
using Flare.Events.Filters.Fragments;
using Flare.Events.Filters.Optimization;
using Flare.Events.Filters.RangeConstraints;

namespace Flare.Events.Filters
{
    /// <summary>
    /// A declarative representation of an optimized version of a `FilterExpression`.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    internal class FilterPlan : FilterPlanPredicate
    {
        /// <summary>
        /// Only `actual` is checked for null here. `compiled` and `requiredPatterns` are checked by
        /// the base constructor, and every other argument may be null and is stored as given.
        /// </summary>
        public FilterPlan(
            FilterExpression actual,
            CompiledFilterExpression compiled,
            Func<UInt32, bool> isRelevantEventType,
            Guid? equivalentExactId,
            TimeSpan? rangeStartOffsetFromNow,
            TimeSpan? rangeEndOffsetFromNow,
            DateTime? rangeStartAbsolute,
            DateTime? rangeEndAbsolute,
            FilterPlanPredicate withinConstrainedRange,
            RequiredPattern[] requiredPatterns
            )
        : base(compiled, equivalentExactId, requiredPatterns)
        {
            this.IsRelevantEventType = isRelevantEventType;
            this.Expression = actual ?? throw new ArgumentNullException(nameof(actual));
            this.RangeStartOffsetFromNow = rangeStartOffsetFromNow;
            this.RangeEndOffsetFromNow = rangeEndOffsetFromNow;
            this.RangeStartAbsolute = rangeStartAbsolute;
            this.RangeEndAbsolute = rangeEndAbsolute;
            this.WithinConstrainedRange = withinConstrainedRange;
        }

        public FilterExpression Expression { get; }

        /// <summary>
        /// Stored exactly as passed, with no null check; callers must handle whatever the planner
        /// supplied.
        /// </summary>
        public Func<UInt32, bool> IsRelevantEventType { get; }

        public TimeSpan? RangeStartOffsetFromNow { get; }
        public TimeSpan? RangeEndOffsetFromNow { get; }
        public DateTime? RangeStartAbsolute { get; }
        public DateTime? RangeEndAbsolute { get; }
        /// <summary>
        /// When null, the plan has no range constraint, and TryApplyRangeConstraint returns false
        /// without computing any bounds.
        /// </summary>
        public FilterPlanPredicate WithinConstrainedRange { get; }

        /// <summary>
        /// Attempt to apply/evaluate a range constraint, e.g., "Created is within one week",
        /// given a possibly-null `rangeStartUtc` and `rangeEndUtc` that are absolute dates to
        /// further constrain within.
        /// </summary>
        public bool TryApplyRangeConstraint(DateTime now, DateTime? rangeStartUtc, DateTime? rangeEndUtc,
                                            out DateTime? constrainedRangeStartUtc,
                                            out DateTime? constrainedRangeEndUtc,
                                            out FilterPlanPredicate withinConstrainedRange)
        {
            // All out values are cleared first because the early return below must still assign
            // them.
            constrainedRangeStartUtc = null;
            constrainedRangeEndUtc = null;
            withinConstrainedRange = null;

            if (this.WithinConstrainedRange == null)
                return false;

            withinConstrainedRange = this.WithinConstrainedRange;
            constrainedRangeStartUtc = rangeStartUtc;
            constrainedRangeEndUtc = rangeEndUtc;

            // The offset is added to `now`, so a negative offset gives a past time. The later of
            // the computed start and the caller's start wins. For example, with now at day 10 and
            // an offset of -7 days, the start is day 3; if the caller passed day 5, day 5 is kept.
            if (this.RangeStartOffsetFromNow.HasValue)
            {
                var evaluated = now.Add(this.RangeStartOffsetFromNow.Value);
                if (!rangeStartUtc.HasValue || evaluated > rangeStartUtc.Value)
                    constrainedRangeStartUtc = evaluated;
            }

            if (this.RangeEndOffsetFromNow.HasValue)
            {
                var evaluated = now.Add(this.RangeEndOffsetFromNow.Value);
                // For the end, the earlier value wins, so each step can only narrow the range.
                if (!rangeEndUtc.HasValue || evaluated < rangeEndUtc.Value)
                    constrainedRangeEndUtc = evaluated;
            }

            // Absolute bounds are compared with the already-tightened values, not the caller's
            // originals, so the result is the intersection of all three sources.
            if (this.RangeStartAbsolute.HasValue)
            {
                var evaluated = this.RangeStartAbsolute.Value;
                if (!constrainedRangeStartUtc.HasValue || evaluated > constrainedRangeStartUtc.Value)
                    constrainedRangeStartUtc = evaluated;
            }

            if (this.RangeEndAbsolute.HasValue)
            {
                var evaluated = this.RangeEndAbsolute.Value;
                if (!constrainedRangeEndUtc.HasValue || evaluated < constrainedRangeEndUtc.Value)
                    constrainedRangeEndUtc = evaluated;
            }

            return true;
        }

        public override string ToString()
        {
            // This is what DebuggerDisplay shows; the range fields are not included.
            return "Expression: " + Expression;
        }
    }
}
