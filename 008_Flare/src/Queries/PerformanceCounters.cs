/*
 * Holds four rate counters covering query cache hits and invalidations, data store queries and
 * write time, each created once.
 */
using Flare.Diagnostics.Counters;

namespace Flare.Queries;

public class PerformanceCounters
{
    public RateCounter QueryCacheTimeSliceHits { get; } = new(null);

    public RateCounter QueryCacheInvalidations { get; } = new(null);

    public RateCounter DataStoreQueries { get; } = new(null);

    public RateCounter WriteTimeMilliseconds { get; } = new(null);
}
