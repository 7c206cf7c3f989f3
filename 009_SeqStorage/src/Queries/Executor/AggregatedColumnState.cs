/*
 * Links one compiled value expression to one aggregation, so that each event's value feeds that
 * aggregation; the stored modification isn't used here and is exposed for whoever later reads the
 * aggregate.
 */
using Seq.Storage.Filters.Compilation;
using Seq.Storage.Structured;

namespace Seq.Storage.Queries.Executor
{
    class AggregatedColumnState
    {
        readonly CompiledLiftedFilterExpression _value;

        public AggregatedColumnState(CompiledLiftedFilterExpression value, Aggregation aggregation, CompiledPureUnaryExpression modification)
        {
            Modification = modification;
            _value = value;
            Aggregation = aggregation;
        }

        public CompiledPureUnaryExpression Modification { get; }

        public Aggregation Aggregation { get; }

        public void Update(StructuredEvent current, QueryExecutionState state)
        {
            // The compiled expression pulls this column's value from the event, and Update passes
            // it straight to the aggregation together with the shared execution state;
            // Modification is not applied at this point.
            var currentValue = _value(current);
            Aggregation.Update(currentValue, state);
        }
    }
}
