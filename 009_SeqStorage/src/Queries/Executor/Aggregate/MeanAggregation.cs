/*
 * Averages only values boxed as decimal and skips all others. For example, updates 2, "x" and 4
 * give a sum of 6 over a count of 2, which is 3. With no decimals the result is null.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class MeanAggregation : Aggregation
    {
        decimal _sum;
        long _count;

        public override object Calculate()
        {
            if (_count > 0)
                return _sum / _count;
            return null;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!(value is decimal))
                return;
            _sum += (decimal)value;
            _count++;
        }
    }
}
