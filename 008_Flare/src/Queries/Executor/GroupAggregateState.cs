/*
 * Holds the aggregation state of one group in a grouped query, with one AggregatedColumnState per
 * output column. Update passes each row to every column state. MakeColumnValues turns the
 * accumulated state into result rows. Extend merges another group's state column by column. Copy
 * clones every aggregation, so a template state can seed new groups without sharing mutable state.
 */
using System;
using Flare.Events;
using Flare.Queries.Executor.Aggregate;

namespace Flare.Queries.Executor
{
    internal class GroupAggregateState
    {
        private readonly AggregatedColumnState[] _columnStates;
        private readonly Action<QueryRow, QueryExecutionState> _update;

        public GroupAggregateState(AggregatedColumnState[] columnStates)
        {
            _columnStates = columnStates ?? throw new ArgumentNullException(nameof(columnStates));
            // The update delegate is chosen once here. For one, two or three columns it uses calls
            // written out without a loop. Any other count, including zero, uses the foreach in
            // UpdateN.
            switch (columnStates.Length)
            {
                case 1:
                    _update = Update1;
                    break;
                case 2:
                    _update = Update2;
                    break;
                case 3:
                    _update = Update3;
                    break;
                default:
                    _update = UpdateN;
                    break;
            }
        }

        public void Update(QueryRow current, QueryExecutionState state) => _update(current, state);

        private void Update1(QueryRow current, QueryExecutionState state) => _columnStates[0].Update(current, state);

        private void Update2(QueryRow current, QueryExecutionState state)
        {
            _columnStates[0].Update(current, state);
            _columnStates[1].Update(current, state);
        }

        private void Update3(QueryRow current, QueryExecutionState state)
        {
            _columnStates[0].Update(current, state);
            _columnStates[1].Update(current, state);
            _columnStates[2].Update(current, state);
        }

        private void UpdateN(QueryRow current, QueryExecutionState state)
        {
            foreach (var columnState in _columnStates)
                columnState.Update(current, state);
        }

        public Row[] MakeColumnValues()
        {
            // This special case applies only when there is one column and its first aggregation is
            // a MultirowAggregation. Each value from CalculateRowset then becomes a one-column
            // row; for example, three values give three rows. In every other case the method
            // returns exactly one row.
            if (_columnStates.Length == 1
                && _columnStates[0].OperatorStates[0].Aggregation is MultirowAggregation multi)
            {
                var multirowResult = multi.CalculateRowset();
                var rows = new Row[multirowResult.Length];
                for (var i = 0; i < multirowResult.Length; i++)
                    rows[i] = new Row(new[] { multirowResult[i] });

                return rows;
            }

            var values = new object[_columnStates.Length];
            for (var j = 0; j < _columnStates.Length; j++)
            {
                var columnState = _columnStates[j];
                var aggregatedValues = new object[columnState.OperatorStates.Length];
                for (var k = 0; k < aggregatedValues.Length; k++)
                    aggregatedValues[k] = columnState.OperatorStates[k].Aggregation.Calculate();

                // Modification receives the column's aggregate results in operator-state order and
                // returns the final value for that column.
                values[j] = columnState.Modification(aggregatedValues);
            }

            return new[] { new Row(values) };
        }

        /// <summary>
        /// Columns are paired by index, so the other state must have been built with the same
        /// column layout and at least as many columns.
        /// </summary>
        public void Extend(GroupAggregateState groupAggregateState, QueryExecutionState state)
        {
            for (var j = 0; j < _columnStates.Length; j++)
            {
                var columnState = _columnStates[j];
                columnState.Extend(groupAggregateState._columnStates[j], state);
            }
        }

        public GroupAggregateState Copy()
        {
            var columnStates = new AggregatedColumnState[_columnStates.Length];
            for (var i = 0; i < columnStates.Length; i++)
                columnStates[i] = _columnStates[i].Copy();

            return new GroupAggregateState(columnStates);
        }
    }
}
