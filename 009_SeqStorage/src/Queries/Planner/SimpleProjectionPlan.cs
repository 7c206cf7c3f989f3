/*
 * Describes a non-aggregating projection over the event stream: the compiled columns, an optional
 * filter and optional orderings, with the row limit held by the base QueryPlan.
 */
using System;
using Seq.Storage.Filters;

namespace Seq.Storage.Queries.Planner
{
	class SimpleProjectionPlan : QueryPlan
	{
		public FilterPlan Filter { get; }

		public ProjectedColumn[] Columns { get; }

		public OrderingInstruction[] Orderings { get; }

		public SimpleProjectionPlan(
			ProjectedColumn[] columns,
			RowLimit rowLimit,
			FilterPlan filter = null,
			OrderingInstruction[] orderings = null)
			:base(rowLimit)
		{
			// Columns are required; filter and orderings stay null when absent.
			if (columns == null) throw new ArgumentNullException(nameof(columns));
			Filter = filter;
			Columns = columns;
			Orderings = orderings;
		}
	}
}
