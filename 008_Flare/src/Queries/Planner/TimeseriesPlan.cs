/*
 * Adds no members to TimeSlicingPlan and forwards every constructor argument unchanged, so it
 * differs from the base only by type.
 */
using System;

namespace Flare.Queries.Planner;

internal class TimeseriesPlan : TimeSlicingPlan
{
    public TimeseriesPlan(TimeSpan interval, AggregationPlan aggregation, bool timeOrderDescending, RowLimit rowLimit, bool isForRefresh, string temporalResultCacheKey)
        : base(interval, aggregation, timeOrderDescending, rowLimit, isForRefresh, temporalResultCacheKey)
    {
    }
}
