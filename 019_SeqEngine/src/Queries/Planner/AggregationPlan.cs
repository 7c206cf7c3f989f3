/*
 * Carries what an aggregating query needs to run: the storage schema, an optional filter and index
 * expression, the aggregated columns, groupings and orderings, optional lateral joins, and an
 * optional filter over groups. The row limit, per-column metadata, explain instruction and
 * executor settings are handed to the QueryPlan base.
 */
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Queries;

namespace Seq.Engine.Queries.Planner;

using Expressions;
using Expressions.Ast;

class AggregationPlan : QueryPlan
{
	public StorageSchema Schema { get; }
	public FilterPlan? Filter { get; }
	public IndexExpression? IndexExpression { get; }
	public AggregatedColumn[] Columns { get; }
	public GroupingInstruction[] Groupings { get; }
	public OrderingInstruction[] Orderings { get; }
	public CrossJoinLateralInstruction[]? Laterals { get; }
	public SeqExpression? GroupFilter { get; }

	/// <summary>
	/// A null row limit becomes RowLimit.None, so the base's null check never fires from here. Null
	/// columns or groupings throw ArgumentNullException, while filter, index expression, group
	/// filter and laterals may stay null.
	/// </summary>
	public AggregationPlan(
		StorageSchema schema,
		AggregatedColumn[]? columns,
		Dictionary<int, ColumnMetadata> columnMetadata,
		GroupingInstruction[]? groupings,
		ExplainInstruction? explainAnalyze,
		FilterPlan? filter,
		IndexExpression? indexExpression,
		RowLimit? rowLimit,
		SeqExpression? groupFilter,
		OrderingInstruction[] orderings,
		ExecutorInstructions executorInstructions,
        CrossJoinLateralInstruction[]? laterals)
		: base(rowLimit ?? RowLimit.None, columnMetadata, explainAnalyze, executorInstructions)
	{
		Schema = schema;
		Filter = filter;
		IndexExpression = indexExpression;
		GroupFilter = groupFilter;
		Columns = columns ?? throw new ArgumentNullException(nameof(columns));
		Groupings = groupings ?? throw new ArgumentNullException(nameof(groupings));
		Orderings = orderings;
		Laterals = laterals;
	}
}
