/*
 * Describes a query plan that applies an aggregation over time intervals of the given duration,
 * with a flag for descending time order. The row limit, metadata, explain and executor
 * instructions pass to the QueryPlan base.
 */
using System;
using System.Collections.Generic;
using Seq.Engine.Time;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Expressions;

namespace Seq.Engine.Queries.Planner;

class TimeSlicingPlan : QueryPlan
{
    public Duration Interval { get; }
    public AggregationPlan Aggregation { get; }
    public bool TimeOrderDescending { get; }

    public TimeSlicingPlan(
        Duration interval,
        AggregationPlan aggregation,
        bool timeOrderDescending,
        RowLimit rowLimit,
        Dictionary<int, ColumnMetadata> columnMetadata,
        ExplainInstruction? explainAnalyze = null,
        ExecutorInstructions executorInstructions = null)
        : base(rowLimit, columnMetadata, explainAnalyze, executorInstructions)
    {
        Interval = interval;
        // A null aggregation throws, while the interval and order flag are kept unchecked.
        Aggregation = aggregation ?? throw new ArgumentNullException(nameof(aggregation));
        TimeOrderDescending = timeOrderDescending;
    }
}
