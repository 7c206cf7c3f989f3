/*
 * Sums values boxed as decimal and ignores all others. The result stays null, not 0, until the
 * first decimal arrives.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class SumAggregation : Aggregation
    {
        decimal? _sum;

        public override object Calculate()
        {
            if (!_sum.HasValue)
                return null;
            return _sum.Value;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!(value is decimal))
                return;
            if (!_sum.HasValue)
                _sum = 0;
            _sum = _sum + (decimal)value;
        }
    }
}
