/*
 * Collects distinct values, null included, and returns them in HashSet enumeration order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class DistinctAggregation : MultirowAggregation
    {
        readonly HashSet<object> _values = new HashSet<object>();

        public override object[] CalculateRowset()
        {
            return _values.ToArray();
        }

        public override void Update(object value, QueryExecutionState state)
        {
            // A working row is added for each new value except the first, so n distinct values add
            // n − 1 rows.
            if (!_values.Contains(value) && _values.Count > 0)
                state.AddWorkingRow();
            _values.Add(value);
        }
    }
}
