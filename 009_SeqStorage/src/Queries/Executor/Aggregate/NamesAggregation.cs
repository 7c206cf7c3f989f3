/*
 * Collects the distinct keys of each dictionary value passed in and ignores every other value.
 * Keys are stored case-sensitively and returned sorted with a case-insensitive ordinal comparison.
 */
using System.Collections.Generic;
using System.Linq;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class NamesAggregation : MultirowAggregation
    {
        readonly HashSet<string> _values = new HashSet<string>();

        public override object[] CalculateRowset()
        {
            return _values.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray();
        }

        public override void Update(object value, QueryExecutionState state)
        {
            var pk = value as IReadOnlyDictionary<string, object>;
            if (pk == null)
                return;
            foreach (var key in pk.Keys)
            {
                // A working row is added for each new key except the very first, so n distinct
                // keys add n − 1 rows.
                if (!_values.Contains(key) && _values.Count > 0)
                    state.AddWorkingRow();
                _values.Add(key);
            }
        }
    }
}
