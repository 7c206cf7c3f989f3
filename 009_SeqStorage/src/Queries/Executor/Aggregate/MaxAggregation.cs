/*
 * Tracks the largest value seen that is boxed as a decimal. Any other type, including other
 * numeric types, is ignored. The result is null if no decimal arrived.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class MaxAggregation : Aggregation
    {
        decimal? _max;

        public override object Calculate()
        {
            if (_max.HasValue)
                return _max.Value;
            return null;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!(value is decimal))
                return;
            var d = (decimal)value;
            if (!_max.HasValue || (_max.Value < d))
                _max = d;
        }
    }
}
