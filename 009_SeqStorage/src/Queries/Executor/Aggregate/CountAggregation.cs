/*
 * Counts non-null values and returns the count as a decimal; with no updates it returns 0.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class CountAggregation : Aggregation
    {
        long _count;

        public override object Calculate()
        {
            return (decimal)_count;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (value != null)
                _count++;
        }
    }
}
