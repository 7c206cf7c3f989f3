/*
 * Keeps the last n values seen, using the queue as a sliding window, and reports them oldest
 * first.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class BottomAggregation : MultirowAggregation
    {
        private readonly decimal _n;
        private readonly Queue<object> _result = new Queue<object>();

        public BottomAggregation(decimal n)
        {
            _n = n;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            // A working row is added for each value after the first while fewer than n are held.
            // For example, with n = 3 and values 1 to 5, working rows are added on the 2nd and 3rd
            // updates, and the result is 3, 4, 5.
            if (_result.Count > 0 && _result.Count < _n)
            {
                state.AddWorkingRow();
            }

            _result.Enqueue(value);
            if (_result.Count > _n)
                _result.Dequeue();
        }

        public override object[] CalculateRowset()
        {
            return _result.ToArray();
        }
    }
}
