/*
 * Pairs an input column index with the aggregation that receives that column's value from each
 * row.
 */
namespace Flare.Queries.Executor
{
    internal struct AggregateOperatorState
    {
        public int ColumnIndex { get; }
        public Aggregation Aggregation { get; }

        public AggregateOperatorState(int columnIndex, Aggregation aggregation)
        {
            ColumnIndex = columnIndex;
            Aggregation = aggregation;
        }
    }
}
