/*
 * Tracks the smallest value seen that is boxed as a decimal. Any other type, including other
 * numeric types, is ignored. The result is null if no decimal arrived.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class MinAggregation : Aggregation
    {
        decimal? _min;

        public override object Calculate()
        {
            if (_min.HasValue)
                return _min.Value;
            return null;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!(value is decimal))
                return;
            var d = (decimal)value;
            if (!_min.HasValue || (_min.Value > d))
                _min = d;
        }
    }
}
