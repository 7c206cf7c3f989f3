/*
 * Runs a query as one partition on the calling thread: the whole bounds go to the callback once,
 * direction and interval are unused, and the result is wrapped in a completed task.
 */
using System;
using System.Threading.Tasks;
using Flare.Events;
using Flare.Time;

namespace Flare.Queries.Executor;

internal class SerialExecutor : PartitionedExecutor {
    public override PartitionedQuery<T> Partition<T>(
        QueryExecutionState state, DateTimeRangeBounds bounds,
        TraversalDirection direction, in TimeSpan interval,
        Func<DateTimeRangeBounds, QueryExecutionState, T> executePartition) {
        return new PartitionedQuery<T>(
            new PartitionResult<T>(bounds, Task.FromResult(executePartition(bounds, state))));
    }
}
