/*
 * Becomes true once any updated value is boolean true; nulls and non-bool values never set it.
 */
using System;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class AnyAggregation : Aggregation
    {
        private bool _any;

        public override object Calculate()
        {
            return _any;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            _any = _any || true.Equals(value);
        }
    }
}
