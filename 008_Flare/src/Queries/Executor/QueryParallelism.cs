using System;
using Flare.Platform;

namespace Flare.Queries.Executor;

/// <summary>
/// Picks how many time partitions run at once, capped at the processor's logical count so no more
/// partitions run than the machine has logical processors.
/// </summary>
internal class QueryParallelism {
    // Number of partitions to keep executing in parallel until out of results.
    public const uint DefaultTarget = 4;

    /// <summary>
    /// A target of 0 or 1, or a single logical processor, gives serial execution.
    /// </summary>
    public QueryParallelism(IPlatformProcessor processor, uint targetQueryParallelism) =>
        TargetParallelism = Math.Min(targetQueryParallelism, processor.LogicalCount);

    public uint TargetParallelism { get; }

    /// <summary>
    /// Above 1 a parallel executor is used; otherwise a serial one runs each partition inline.
    /// </summary>
    internal PartitionedExecutor Executor() {
        if (TargetParallelism > 1) {
            return new ParallelExecutor(TargetParallelism);
        }

        return new SerialExecutor();
    }
}
