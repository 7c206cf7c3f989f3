/*
 * Holds the aggregations that feed one output column, and the Modification expression that later
 * combines their results into the column's value. Update takes each row's values from the listed
 * column indexes and passes them to the matching aggregations. Copy builds fresh aggregations for
 * a new group or window but shares Modification. Extend merges in another state whose operator
 * states line up with this one, index by index.
 */
using System.Runtime.CompilerServices;
using Flare.Events;
using Flare.Expressions.Compilation;

namespace Flare.Queries.Executor
{
    internal struct AggregatedColumnState
    {
        private readonly AggregateOperatorState _single;

        public AggregateOperatorState[] OperatorStates { get; }
        public CompiledPureUnaryExpression Modification { get; }

        public AggregatedColumnState(AggregateOperatorState[] operatorStates, CompiledPureUnaryExpression modification)
        {
            OperatorStates = operatorStates;
            Modification = modification;
            // With exactly one operator state, it is cached here so Update can skip the loop;
            // otherwise this stays default, and its Aggregation is null.
            _single = operatorStates.Length == 1 ? operatorStates[0] : default;
        }

        public void Update(QueryRow current, QueryExecutionState state)
        {
            // The cached aggregation is the same object as OperatorStates[0], so both paths update
            // the same state.
            if (_single.Aggregation != null)
            {
                _single.Aggregation.Update(current.ColumnValues[_single.ColumnIndex], state);
                return;
            }

            for (var i = 0; i < OperatorStates.Length; i++)
            {
                var operatorState = OperatorStates[i];
                var value = current.ColumnValues[operatorState.ColumnIndex];
                operatorState.Aggregation.Update(value, state);
            }
        }

        /// <summary>
        /// The aggregations are paired by index, so columnState must come from the same column
        /// layout and have at least as many operator states.
        /// </summary>
        public void Extend(AggregatedColumnState columnState, QueryExecutionState state)
        {
            for (var i = 0; i < OperatorStates.Length; i++)
            {
                var operatorState = OperatorStates[i];
                operatorState.Aggregation.Extend(columnState.OperatorStates[i].Aggregation, state);
            }
        }

        public AggregatedColumnState Copy()
        {
            var opStates = new AggregateOperatorState[OperatorStates.Length];
            for (var i = 0; i < OperatorStates.Length; i++)
            {
                var state = OperatorStates[i];
                // Each aggregation is copied through Aggregation.Copy, so updating the copy leaves
                // this state's aggregations as they are.
                opStates[i] = new AggregateOperatorState(state.ColumnIndex, state.Aggregation.Copy());
            }

            return new AggregatedColumnState(opStates, Modification);
        }
    }
}
