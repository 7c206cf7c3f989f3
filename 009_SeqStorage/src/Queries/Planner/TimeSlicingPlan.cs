using System;

namespace Seq.Storage.Queries.Planner
{
    /// <summary>
    /// A plan for grouping events into time slices, which can then be
    /// evaluated respectively.
    /// </summary>
    class TimeSlicingPlan : QueryPlan
    {
        /// <summary>
        /// Gets the timespan of each slice.
        /// </summary>
        public TimeSpan Interval { get; }

        /// <summary>
        /// Gets the plan to be applied to each time slice.
        /// </summary>
        public AggregationPlan Aggregation { get; }

        /// <summary>
        /// Gets a value indicating the time-dimensional ordering
        /// to apply to query results.
        /// </summary>
        public bool TimeOrderDescending { get; }

        /// <summary>
        /// Gets a boolean value indicating whether the query is being
        /// performed as part of a live-updating view (refresh).
        /// </summary>
        public bool IsForRefresh { get; }

        /// <summary>
        /// Gets the temporal cache key that can be used to request/submit intermediate
        /// results for this calculation.
        /// </summary>
        public string TemporalResultCacheKey { get; }

        /// <summary>
        /// Builds a slicing plan; the row limit goes to the base plan. Interval is stored without
        /// any range check, so zero or negative spans are accepted here.
        /// </summary>
        public TimeSlicingPlan(TimeSpan interval, AggregationPlan aggregation, bool timeOrderDescending, RowLimit rowLimit, bool isForRefresh, string temporalResultCacheKey) :
            base(rowLimit)
        {
            // Only the aggregation is required; the cache key may be null, and it is stored as
            // given.
            if (aggregation == null) throw new ArgumentNullException(nameof(aggregation));

            Interval = interval;
            Aggregation = aggregation;
            TimeOrderDescending = timeOrderDescending;
            IsForRefresh = isForRefresh;
            // All values are set once here and exposed read-only, so a plan cannot change after
            // construction.
            TemporalResultCacheKey = temporalResultCacheKey;
        }
    }
}
