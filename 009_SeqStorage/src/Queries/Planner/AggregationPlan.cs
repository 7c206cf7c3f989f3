/*
 * Describes an aggregate query: the columns to compute and the groupings to compute them over,
 * plus an optional pre-filter, group filter, ordering and row limit. Only columns and groupings
 * are required; an omitted row limit becomes RowLimit.None.
 */
using System;
using Seq.Storage.Filters;
using Seq.Storage.Filters.Compilation;

namespace Seq.Storage.Queries.Planner
{
    class AggregationPlan : QueryPlan
    {
        public FilterPlan Filter { get; }
        public AggregatedColumn[] Columns { get; }
        public GroupingInstruction[] Groupings { get; }
        public CompiledPureExpression GroupFilter { get; }
        public OrderingInstruction[] Orderings { get; }
        
        public AggregationPlan(AggregatedColumn[] columns, GroupingInstruction[] groupings, FilterPlan filter = null, RowLimit rowLimit = null, CompiledPureExpression groupFilter = null, OrderingInstruction[] orderings = null)
            : base(rowLimit ?? RowLimit.None)
        {
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            if (groupings == null) throw new ArgumentNullException(nameof(groupings));
            // Filter, GroupFilter and Orderings are left null when omitted, unlike the row limit,
            // which is never null.
            Filter = filter;
            GroupFilter = groupFilter;
            Columns = columns;
            Groupings = groupings;
            Orderings = orderings;
        }
    }

}
