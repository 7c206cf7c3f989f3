/*
 * Holds a planned aggregation query as immutable data: aggregated and projected columns,
 * groupings, and an optional row filter, index expression, group filter, ordering list and row
 * limit. OrderingInstruction describes one sort key as a compiled pure expression with
 * case-insensitivity and descending flags. Only the column, projection and grouping arrays and
 * each ordering's value expression are required; the other parts may be null.
 */
using Flare.Expressions;
using Flare.Expressions.Compilation;
using Flare.Indexes.Expressions;

namespace Flare.Queries.Planner
{
    internal class AggregationPlan : QueryPlan
    {
        /// <summary>
        /// A null rowLimit is replaced by RowLimit.None before it reaches the base constructor,
        /// which throws on null.
        /// </summary>
        public AggregationPlan(
            ProjectedColumn[] projectedColumns,
            AggregatedColumn[] columns,
            GroupingInstruction[] groupings,
            FilterPlan? filter = null,
            IndexExpression? indexExpression = null,
            RowLimit? rowLimit = null,
            CompiledPureExpression? groupFilter = null,
            OrderingInstruction[]? orderings = null,
            bool forceSerialExecution = false)
            : base(rowLimit ?? RowLimit.None)
        {
            // Checked first, so when several required arrays are null the exception names
            // projectedColumns.
            ProjectedColumns = projectedColumns ?? throw new System.ArgumentNullException(nameof(projectedColumns));
            
            Filter = filter;
            IndexExpression = indexExpression;
            GroupFilter = groupFilter;
            Columns = columns ?? throw new System.ArgumentNullException(nameof(columns));
            Groupings = groupings ?? throw new System.ArgumentNullException(nameof(groupings));
            Orderings = orderings;
            ForceSerialExecution = forceSerialExecution;
        }

        public FilterPlan? Filter { get; }
        public IndexExpression? IndexExpression { get; }
        public AggregatedColumn[] Columns { get; }
        public GroupingInstruction[] Groupings { get; }
        public CompiledPureExpression? GroupFilter { get; }
        public OrderingInstruction[]? Orderings { get; }
        public ProjectedColumn[] ProjectedColumns { get; }
        public bool ForceSerialExecution { get; }
    }

    internal struct OrderingInstruction
    {
        public OrderingInstruction(
            CompiledPureExpression valueExpression,
            bool ignoreCase,
            bool isDescending)
        {
            // A default(OrderingInstruction) skips this constructor, leaving ValueExpression null.
            ValueExpression = valueExpression ?? throw new System.ArgumentNullException(nameof(valueExpression));
            IgnoreCase = ignoreCase;
            IsDescending = isDescending;
        }

        public CompiledPureExpression ValueExpression { get; }
        public bool IgnoreCase { get; }
        public bool IsDescending { get; }
    }
}
