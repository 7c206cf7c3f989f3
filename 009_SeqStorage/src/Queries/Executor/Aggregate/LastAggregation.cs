/*
 * Keeps the last value passed to Update, null included; with no updates the result is null.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class LastAggregation : Aggregation
    {
        object _value;

        public override object Calculate()
        {
            return _value;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            _value = value;
        }
    }
}
