/*
 * Immutable record of one query run: how many events were scanned and matched, whether uncached
 * segments were scanned, and how long the run took.
 */
using System;

namespace Flare.Queries.Executor
{
    public class ExecutionStatistics
    {
        public ulong ScannedEventCount { get; }
        public ulong MatchingEventCount { get; }
        public bool UncachedSegmentsScanned { get; }
        public TimeSpan Elapsed { get; }

        public ExecutionStatistics(ulong scannedEventCount, ulong matchingEventCount, bool uncachedSegmentsScanned, TimeSpan elapsed)
        {
            ScannedEventCount = scannedEventCount;
            MatchingEventCount = matchingEventCount;
            UncachedSegmentsScanned = uncachedSegmentsScanned;
            Elapsed = elapsed;
        }
    }
}
