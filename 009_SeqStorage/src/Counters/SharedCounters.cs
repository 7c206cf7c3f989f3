/*
 * Groups the named rate counters as read-only properties. Each one is its own RateCounter, with
 * its own window and lock, built on the default UTC clock.
 */
namespace Seq.Storage.Counters
{
    public class SharedCounters
    {
        public RateCounter Influx { get; } = new RateCounter();
        public RateCounter Arrivals { get; } = new RateCounter();
        public RateCounter InvalidPayloads { get; } = new RateCounter();
        public RateCounter UnauthorizedPayloads { get; } = new RateCounter();
        public RateCounter QueryCacheTimeSliceHits { get; } = new RateCounter();
        public RateCounter QueryCacheInvalidations { get; } = new RateCounter();
        public RateCounter DataStoreQueries { get; } = new RateCounter();
    }
}
