/*
 * Describes a query plan that reads through a storage schema and projects columns, optionally
 * carrying a filter, an index expression, orderings and cross-join lateral instructions. The row
 * limit, column metadata, explain instruction and executor instructions go straight to the
 * QueryPlan base constructor.
 */
using System;
using System.Collections.Generic;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Expressions;

namespace Seq.Engine.Queries.Planner;

class SimpleProjectionPlan : QueryPlan
{
    public StorageSchema Schema { get; }
    public FilterPlan? Filter { get; }
    public IndexExpression? Index { get; }
    public ProjectedColumn[] Columns { get; }
    public OrderingInstruction[]? Orderings { get; }
    public CrossJoinLateralInstruction[]? Laterals { get; }

    public SimpleProjectionPlan(
        StorageSchema schema,
        ProjectedColumn[] columns,
        Dictionary<int, ColumnMetadata> columnMetadata,
        RowLimit rowLimit,
        ExplainInstruction? explainInstruction = null,
        FilterPlan? filter = null,
        IndexExpression? index = null,
        OrderingInstruction[]? orderings = null,
        ExecutorInstructions executorInstructions = null,
        CrossJoinLateralInstruction[]? laterals = null)
        : base(rowLimit, columnMetadata, explainInstruction, executorInstructions)
    {
        Schema = schema;
        Filter = filter;
        Index = index;
        // Only columns is null-checked; schema and each optional part are stored as given, so
        // readers must allow null for filter, index, orderings and laterals.
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        Orderings = orderings;
        Laterals = laterals;
    }
}
