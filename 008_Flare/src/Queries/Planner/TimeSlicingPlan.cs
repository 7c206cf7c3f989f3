/*
 * Base plan pairing a required aggregation plan with a TimeSpan interval, a time ordering
 * direction, a refresh flag and a cache key, while the row limit is handed to QueryPlan.
 */
using System;

namespace Flare.Queries.Planner;

internal class TimeSlicingPlan : QueryPlan
{
    public TimeSpan Interval { get; }
    public AggregationPlan Aggregation { get; }
    public bool TimeOrderDescending { get; }
    public bool IsForRefresh { get; }
    public string TemporalResultCacheKey { get; }

    /// <summary>
    /// Delegates to the aggregation plan, which the constructor guarantees is non-null, so this
    /// never throws on a constructed instance.
    /// </summary>
    public bool ForceSerialExecution => Aggregation.ForceSerialExecution;

    public TimeSlicingPlan(TimeSpan interval, AggregationPlan aggregation, bool timeOrderDescending, RowLimit rowLimit, bool isForRefresh, string temporalResultCacheKey)
        : base(rowLimit)
    {
        Interval = interval;
        Aggregation = aggregation ?? throw new ArgumentNullException(nameof(aggregation));
        TimeOrderDescending = timeOrderDescending;
        IsForRefresh = isForRefresh;
        TemporalResultCacheKey = temporalResultCacheKey;
    }
}
