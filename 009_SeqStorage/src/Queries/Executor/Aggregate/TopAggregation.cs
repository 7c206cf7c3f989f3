/*
 * Keeps the first n values in arrival order; every later value is dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class TopAggregation : MultirowAggregation
    {
        private readonly decimal _n;
        private readonly List<object> _result = new List<object>();

        public TopAggregation(decimal n)
        {
            _n = n;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            // A working row is added for the 2nd through nth values; values beyond n add neither a
            // result nor a working row.
            if (_result.Count > 0 && _result.Count < _n)
            {
                state.AddWorkingRow();
            }

            if (_result.Count < _n)
                _result.Add(value);
        }

        public override object[] CalculateRowset()
        {
            return _result.ToArray();
        }
    }
}
