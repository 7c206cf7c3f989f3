/*
 * Time-slicing plan that adds an optional compiled group filter and orderings, both left null when
 * omitted.
 */
using System;
using Flare.Expressions.Compilation;

namespace Flare.Queries.Planner;

internal class WindowedAggregationPlan : TimeSlicingPlan
{
    public CompiledPureExpression GroupFilter { get; }
    public OrderingInstruction[] Orderings { get; }

    /// <summary>
    /// Always passes false for descending time order to the base, so this plan cannot be built with
    /// descending time order.
    /// </summary>
    public WindowedAggregationPlan(TimeSpan interval, AggregationPlan aggregation, RowLimit rowLimit, bool isForRefresh, string temporalResultCacheKey, CompiledPureExpression groupFilter = null, OrderingInstruction[] orderings = null)
        : base(interval, aggregation, false, rowLimit, isForRefresh, temporalResultCacheKey)
    {
        GroupFilter = groupFilter;
        Orderings = orderings;
    }
}
