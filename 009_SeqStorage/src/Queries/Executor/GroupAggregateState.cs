/*
 * Holds the per-column aggregation states for one group and turns them into result rows. Update
 * feeds each incoming event to every column state in array order, through a delegate chosen once
 * in the constructor by column count. MakeColumnValues runs after the updates and yields either
 * one row of calculated values or, for a lone multirow aggregation, one row per rowset element.
 */
using System;
using Seq.Storage.Queries.Executor.Aggregate;
using Seq.Storage.Structured;

namespace Seq.Storage.Queries.Executor
{
    class GroupAggregateState
    {
        readonly AggregatedColumnState[] _columnStates;
        readonly Action<StructuredEvent, QueryExecutionState> _update;

        public GroupAggregateState(AggregatedColumnState[] columnStates)
        {
            if (columnStates == null) throw new ArgumentNullException("columnStates");

            _columnStates = columnStates;

            // For one to three columns the chosen method makes a fixed sequence of calls with no
            // loop; any other count, including zero, uses UpdateN, which for an empty array does
            // nothing.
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

        public void Update(StructuredEvent current, QueryExecutionState state)
        {
            _update(current, state);
        }

        void Update1(StructuredEvent current, QueryExecutionState state)
        {
            _columnStates[0].Update(current, state);
        }

        void Update2(StructuredEvent current, QueryExecutionState state)
        {
            _columnStates[0].Update(current, state);
            _columnStates[1].Update(current, state);
        }

        void Update3(StructuredEvent current, QueryExecutionState state)
        {
            _columnStates[0].Update(current, state);
            _columnStates[1].Update(current, state);
            _columnStates[2].Update(current, state);
        }

        void UpdateN(StructuredEvent current, QueryExecutionState state)
        {
            foreach (var columnState in _columnStates)
                columnState.Update(current, state);
        }

        public Row[] MakeColumnValues(string[] columnLabels)
        {
            // Special case: only when there is exactly one column and its aggregation is multirow
            // does the result become many rows. Each rowset element becomes its own single-value
            // row, and the column's Modification is not applied on this path.
            if (_columnStates.Length == 1 && _columnStates[0].Aggregation is MultirowAggregation)
            {
                var multirowAggregation = (MultirowAggregation)_columnStates[0].Aggregation;
                var rowset = multirowAggregation.CalculateRowset();
                var rows = new Row[rowset.Length];
                for (var i = 0; i < rowset.Length; ++i)
                    rows[i] = new Row(columnLabels, new[] {rowset[i]});
                return rows;
            }

            // Usual path: one row whose values line up with the column states in order, each being
            // the aggregation's result passed through that column's Modification, e.g. three
            // columns give one row of three values.
            var results = new object[_columnStates.Length];
            for (var i = 0; i < _columnStates.Length; ++i)
            {
                var state = _columnStates[i];
                results[i] = state.Modification(state.Aggregation.Calculate());
            }
            return new[] {new Row(columnLabels, results)};
        }
    }
}
