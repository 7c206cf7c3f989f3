/*
 * A time-slicing plan over an aggregation that adds nothing of its own: every argument passes
 * unchanged to the TimeSlicingPlan base constructor.
 */
using System;

namespace Seq.Storage.Queries.Planner
{
    class TimeseriesPlan : TimeSlicingPlan
    {
        public TimeseriesPlan(TimeSpan interval, AggregationPlan aggregation, bool timeOrderDescending, RowLimit rowLimit, bool isForRefresh, string temporalResultCacheKey)
            : base (interval, aggregation, timeOrderDescending, rowLimit, isForRefresh, temporalResultCacheKey)
        {
        }
    }
}
