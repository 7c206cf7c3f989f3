/*
 * Keeps the first value passed to Update, even when it is null. The flag stops a later value from
 * replacing a null first value.
 */
namespace Seq.Storage.Queries.Executor.Aggregate
{
    class FirstAggregation : Aggregation
    {
        bool _set;
        object _value;

        public override object Calculate()
        {
            return _value;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            if (!_set)
            {
                _value = value;
                _set = true;
            }
        }
    }
}
