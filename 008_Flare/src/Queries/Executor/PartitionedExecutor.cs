using System;
using Flare.Events;
using Flare.Time;

namespace Flare.Queries.Executor
{
    /// <summary>
    /// Base for running a query over time partitions, with results always kept in partition order.
    /// </summary>
    internal abstract class PartitionedExecutor
    {
        /// <summary>
        /// Runs a search at a given interval. The date range is given by the <paramref name="bounds"/>
        /// parameter. The searches are performed in parallel if that option is enabled, but the return values are
        /// always ordered.
        /// </summary>
        public abstract PartitionedQuery<T> Partition<T>(QueryExecutionState state, DateTimeRangeBounds bounds, TraversalDirection direction, in TimeSpan interval, Func<DateTimeRangeBounds, QueryExecutionState, T> executePartition);
    }
}
