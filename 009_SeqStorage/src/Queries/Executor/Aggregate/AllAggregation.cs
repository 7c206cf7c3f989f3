/*
 * Stays true until an updated value is not exactly boolean true; with no updates the result is
 * true.
 */
using System;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    class AllAggregation : Aggregation
    {
        private bool _all = true;

        public override object Calculate()
        {
            return _all;
        }

        public override void Update(object value, QueryExecutionState state)
        {
            _all = _all && true.Equals(value);
        }
    }
}
