/*
 * Counts distinct values, null included, by default object equality, and returns the count as a
 * decimal.
 */
using System.Collections.Generic;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class CountDistinctAggregation : Aggregation
    {
        readonly HashSet<object> _values = new HashSet<object>();

        public override object Calculate()
        {
            return (decimal)_values.Count;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            // A working row is added on every update, duplicates included.
            state.AddWorkingRow();
            _values.Add(value);
        }
    }
}
