/*
 * Bundles three rate counters that StorageNodeCoordinator passes to StorageEngine as shared
 * statistics.
 */
namespace Seq.Engine.Queries;

using Seq.Engine.Diagnostics.Counters;

public class PerformanceCounters
{
    public RateCounter DataStoreQueries { get; } = new RateCounter();

    public RateCounter WriteTimeMilliseconds { get; } = new RateCounter();

    public RateCounter IndexingTimeMilliseconds { get; } = new RateCounter();
}
