/*
 * Describes a projection query made of required columns and a row limit, with an optional filter,
 * index expression and orderings stored as given.
 */
using System;
using System.Collections.Immutable;
using Flare.Expressions;
using Flare.Indexes.Expressions;

namespace Flare.Queries.Planner;

internal class SimpleProjectionPlan : QueryPlan
{
    public FilterPlan Filter { get; }
    public IndexExpression IndexExpression { get; }
    public ProjectedColumn[] Columns { get; }
    public OrderingInstruction[] Orderings { get; }

    /// <summary>
    /// Only columns is null-checked; the filter, index expression and orderings stay null when
    /// omitted, so consumers must handle null for each.
    /// </summary>
    public SimpleProjectionPlan(ProjectedColumn[] columns, RowLimit rowLimit, FilterPlan filter = null, IndexExpression indexExpression = null, OrderingInstruction[] orderings = null)
        : base(rowLimit)
    {
        Filter = filter;
        IndexExpression = indexExpression;
        Columns = columns ?? throw new ArgumentNullException(nameof(columns));
        Orderings = orderings;
    }
}
