/*
 * Abstract base for the settings that every query plan shares: a row limit, column metadata keyed
 * by integer, an optional explain instruction and executor settings.
 */
namespace Seq.Engine.Queries.Planner;

abstract class QueryPlan
{
	public ExplainInstruction? ExplainInstruction { get; }
    public Dictionary<int,  ColumnMetadata> ColumnMetadata { get; }
    public ExecutorInstructions ExecutorInstructions { get; }
    public RowLimit RowLimit { get; }

	protected QueryPlan(RowLimit rowLimit, Dictionary<int, ColumnMetadata> columnMetadata, ExplainInstruction? explainInstruction, ExecutorInstructions executorInstructions)
	{
		ExplainInstruction = explainInstruction;
		ColumnMetadata = columnMetadata;
        ExecutorInstructions = executorInstructions;
        // Only the row limit is null-checked, and a null one throws ArgumentNullException. The
        // metadata, explain and executor arguments are stored as given.
        RowLimit = rowLimit ?? throw new ArgumentNullException(nameof(rowLimit));
    }
}
