using System;
using System.Diagnostics.CodeAnalysis;

using Flare;

using Seq.Engine.Expressions.Ast;
using Seq.Engine.Time;

namespace Seq.Engine.Expressions
{
	/// <summary>
	/// A predicate together with timestamp bounds pulled from its top-level conjuncts; offsets are
	/// resolved against the current time only when the query runs.
	/// </summary>
	public class FilterPlan : FilterPlanPredicate
	{
		/// <summary>
		/// Non-null when the original expression directly contained <c>timestamp >= Now() - (const)</c> as a conjunct.
		/// </summary>
		public TimeSpan? RangeStartOffsetFromNow { get; }
		/// <summary>
		/// Non-null when the original expression directly contained <c>timestamp &lt;= Now() + (const)</c> as a conjunct.
		/// </summary>
		public TimeSpan? RangeEndOffsetFromNow { get; }

		/// <summary>
		/// The literal timestamp represented by a lower bound, or null if the lower bound is a trailing-window offset.
		/// </summary>
		public DateTime? RangeStartAbsolute { get; }

		/// <summary>
		/// The literal timestamp represented by a upper bound, or null if the upper bound is bounded by Now() + 1min, etc.
		/// </summary>
		public DateTime? RangeEndAbsolute { get; }

		/// <summary>
		/// A variant of the filter expression with any conjunctive <c>timestamp</c> range constraints removed.
		/// May be null if no range constraints were extracted.
		/// </summary>
		public FilterPlanPredicate WithinConstrainedRange { get; }

		/// <summary>
		/// When a start constraint is present, the resulting DateTimeRangeBounds will always have a non-null Start.
		/// </summary>
		public bool HasStartConstraint => RangeStartAbsolute != null || RangeStartOffsetFromNow  != null;

		public FilterPlan(SeqExpression actual, Key? equivalentExactId, TimeSpan? rangeStartOffsetFromNow, TimeSpan? rangeEndOffsetFromNow, DateTime? rangeStartAbsolute, DateTime? rangeEndAbsolute, FilterPlanPredicate withinConstrainedRange) :
			base(actual, equivalentExactId)
		{
			RangeStartOffsetFromNow = rangeStartOffsetFromNow;
			RangeEndOffsetFromNow = rangeEndOffsetFromNow;
			RangeStartAbsolute = rangeStartAbsolute;
			RangeEndAbsolute = rangeEndAbsolute;
			WithinConstrainedRange = withinConstrainedRange;
		}

		/// <summary>
		/// Attempt to calculate more bounds from the <see cref="WithinConstrainedRange"/> using the provided current time and existing bounds.
		/// </summary>
		/// <returns>
		/// True if more constraints could be extracted.
		/// </returns>
		public bool TryApplyRangeConstraint(
			DateTime now,
			DateTimeRangeBounds fixedBounds,
			out DateTimeRangeBounds constrainedBounds,
			out FilterPlanPredicate withinConstrainedRange)
		{
			// Outputs are set first so that the false path still returns unbounded bounds and a
			// null predicate.
			constrainedBounds = DateTimeRangeBounds.Unbounded;
			withinConstrainedRange = null;

			if (WithinConstrainedRange == null)
			{
				return false;
			}
			withinConstrainedRange = WithinConstrainedRange;

			var start = fixedBounds.Start;
			var end = fixedBounds.End;

			// Offsets are added to now, so a start offset of -1h with now at 12:00 gives a start
			// of 11:00.
			if (RangeStartOffsetFromNow is { } rangeStartOffsetFromNow1)
			{
				var nowBasedStart = now.Add(rangeStartOffsetFromNow1);
				// Use the later of now-based and existing bounds
				if (fixedBounds.Start == null || nowBasedStart > fixedBounds.Start.Value)
				{
					start = nowBasedStart;
				}
			}
			if (RangeEndOffsetFromNow is { } rangeEndOffsetFromNow1)
			{
				var nowBasedEnd = now.Add(rangeEndOffsetFromNow1);
				// Use the sooner of now-based and existing bounds
				if (fixedBounds.End == null || nowBasedEnd < fixedBounds.End.Value)
				{
					end = nowBasedEnd;
				}
			}
			// The absolute bounds are applied after the offsets, so each end ends up as the
			// tightest of the fixed, now-based and literal limits.
			if (RangeStartAbsolute is { } rangeStartAbsolute)
			{
				// Use the later of absolute and calculated bounds
				if (start == null || rangeStartAbsolute > start.Value)
				{
					start = rangeStartAbsolute;
				}
			}
			if (RangeEndAbsolute is { } rangeEndAbsolute)
			{
				// Use the sooner of absolute and calculated bounds
				if (end == null || rangeEndAbsolute < end.Value)
				{
					end = rangeEndAbsolute;
				}
			}

			// When the bounds cross, for example start 12:00 and end 11:00, the range collapses to
			// the empty range [start, start] so nothing matches. This path needs start to be
			// non-null, which holds only when an invalid range implies a start.
			constrainedBounds = DateTimeRangeBounds.IsValid(start, end)
				? new DateTimeRangeBounds(start, end)
				: new DateTimeRangeBounds(start.Value, start.Value);
			return true;
		}
		public override string ToString()
		{
			return $"Expression: {Expression}";
		}
	}
}
