/*
 * Counts how often each decimal value occurs, then returns the smallest value at which the running
 * count reaches nth percent of all values. For example, with values 10, 20, 30, 40 and nth = 50,
 * the target is 2. The running sums are 1 and then 2, so the result is 20. Non-decimal values are
 * ignored. An nth of zero or less gives null, and so does an aggregation with no values.
 */
using System.Collections.Generic;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class PercentileAggregation : Aggregation
    {
        /// <summary>
        /// A sorted dictionary, so enumeration visits values in ascending order.
        /// </summary>
        readonly SortedDictionary<decimal, long> _items = new SortedDictionary<decimal, long>();
        private readonly decimal _nth;
        long _count;

        public PercentileAggregation(decimal nth)
        {
            _nth = nth;
        }

        public override object Calculate()
        {
            if (_nth <= 0)
                return null;

            var target = (_nth / 100) * _count;
            long sum = 0;
            foreach (var kvp in _items)
            {
                sum += kvp.Value;
                // The second test catches an nth above 100, whose target exceeds the count; the
                // largest value is returned then.
                if (sum >= target || sum == _count)
                {
                    return kvp.Key;
                }
            }
            return null;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!(value is decimal))
                return;
            _count++;
            var obj = (decimal)value;
            long count;
            if (_items.TryGetValue(obj, out count))
            {
                _items[obj] = count + 1;
            }
            else
            {
                _items[obj] = 1;
            }
        }
    }
}
