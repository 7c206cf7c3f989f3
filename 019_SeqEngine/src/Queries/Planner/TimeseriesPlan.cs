/*
 * Defines a TimeSlicingPlan subtype that adds no members and forwards each constructor argument
 * unchanged and in order. The two plans therefore differ only by type, and the base null check on
 * aggregation still applies.
 */
using System.Collections.Generic;
using Seq.Engine.Time;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Expressions;

namespace Seq.Engine.Queries.Planner;

class TimeseriesPlan : TimeSlicingPlan
{
    public TimeseriesPlan(
        Duration interval,
        AggregationPlan aggregation,
        bool timeOrderDescending,
        RowLimit rowLimit,
        Dictionary<int, ColumnMetadata> columnMetadata,
        ExplainInstruction? explainAnalyze = null,
        ExecutorInstructions executorInstructions = null)
        : base(interval, aggregation, timeOrderDescending, rowLimit, columnMetadata, explainAnalyze, executorInstructions)
    {
    }
}
