/*
 * Splits a time range into consecutive sub-ranges, each a whole number of intervals long, and runs
 * the partition callback for each one on its own long-running task. The tasks are returned in
 * traversal order inside a PartitionedQuery. Every task gets its own execution state, and all of
 * them share one cancellation source linked to the caller's token. Disposing the query or
 * cancelling the caller therefore stops them all. Short ranges, and ranges only a few intervals
 * long, go to a shared SerialExecutor instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Flare.Events;
using Flare.Time;
using Serilog;

namespace Flare.Queries.Executor
{
    internal class ParallelExecutor : PartitionedExecutor
    {
        private static readonly SerialExecutor _fallbackSerialExecutor = new SerialExecutor();
        private readonly uint _parallelism;

        public ParallelExecutor(uint parallelism)
        {
            _parallelism = parallelism;
        }

        public override PartitionedQuery<T> Partition<T>(QueryExecutionState state, DateTimeRangeBounds bounds, TraversalDirection direction, in TimeSpan interval, Func<DateTimeRangeBounds, QueryExecutionState, T> executePartition)
        {
            if (interval == TimeSpan.Zero) throw new ArgumentException("Interval must be nonzero.", nameof(interval));

            if (bounds.Start == null)
                throw new FlareQueryExecutionException("Queries that group by `time()` must specify a lower bound on `@Timestamp`, for example `@Timestamp >= Now() - 1d`.");

            var start = bounds.Start.Value;
            // An open end is replaced by the state's current time for sizing only; the last
            // partition keeps the original open end.
            var end = bounds.End ?? state.Now;

            var ticks = (end - start).Ticks;

            // Only fall back to serial execution for really small operations
            if (ticks < TimeSpan.FromHours(4).Ticks || interval.Ticks > ticks / 4)
                return _fallbackSerialExecutor.Partition(state, bounds, direction, in interval, executePartition);

            // Each partition is about ticks / parallelism long, rounded up to a multiple of the
            // interval, so every boundary lies a whole number of intervals from start. For
            // example, 24h over 8 workers with a 1h interval gives 3h partitions, while a 2h
            // interval rounds 3h up to 4h.
            var unit = ticks / _parallelism;
            var remainder = unit % interval.Ticks;
            if (remainder != 0) unit += interval.Ticks - remainder;

            var boundsList = new List<DateTimeRangeBounds>();
            var t = start;
            while (true)
            {
                var immutableStart = t;
                t += TimeSpan.FromTicks(unit);

                if (t >= end)
                {
                    boundsList.Add(new DateTimeRangeBounds(immutableStart, bounds.End));
                    break;
                }

                boundsList.Add(new DateTimeRangeBounds(immutableStart, t));
            }

            // Backward traversal reverses the list, so partitions run from the latest time range
            // to the earliest.
            if (direction == TraversalDirection.Backward)
                boundsList.Reverse();

            var cts = CancellationTokenSource.CreateLinkedTokenSource(state.Cancel);
            var partitions = new PartitionResult<T>[boundsList.Count];
            for (var index = 0; index < boundsList.Count; index++)
            {
                // Each partition gets a fresh state with the linked token, the caller's Now and
                // the same memory budget.
                var partitionState = new QueryExecutionState(cts.Token, state.Now, state.TotalMemoryBytes);
                var pb = boundsList[index];
                // HideScheduler makes tasks started inside the callback see the default scheduler
                // as current, rather than whichever scheduler queued this task.
                var task = Task.Factory.StartNew(() => executePartition(pb, partitionState), cts.Token, TaskCreationOptions.LongRunning | TaskCreationOptions.HideScheduler, TaskScheduler.Default);
                partitions[index] = new PartitionResult<T>(boundsList[index], task);
            }

            return new PartitionedQuery<T>(partitions, cts);
        }
    }
}
