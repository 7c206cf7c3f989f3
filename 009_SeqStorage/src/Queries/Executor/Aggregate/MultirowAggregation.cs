/*
 * Base for aggregations that produce several rows. Its scalar Calculate is sealed to throw
 * NotSupportedException, so results must come from CalculateRowset.
 */
using System;

namespace Seq.Storage.Queries.Executor.Aggregate
{
    abstract class MultirowAggregation : Aggregation
    {
        public sealed override object Calculate()
        {
            throw new NotSupportedException("Attempt to calculate scalar results from distinct aggregate");
        }

        public abstract object[] CalculateRowset();
    }
}
