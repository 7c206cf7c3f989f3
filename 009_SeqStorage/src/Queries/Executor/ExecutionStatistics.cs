/*
 * Immutable summary of one query run: events scanned, events matched, whether uncached segments
 * were scanned, and elapsed time. The values are stored exactly as given, with no checks.
 */
using System;

namespace Seq.Storage.Queries.Executor
{
    public class ExecutionStatistics
    {
        public long ScannedEventCount { get; }
        public long MatchingEventCount { get; }
        public bool UncachedSegmentsScanned { get; }
        public TimeSpan Elapsed { get; }

        public ExecutionStatistics(
            long scannedEventCount,
            long matchingEventCount,
            bool uncachedSegmentsScanned,
            TimeSpan elapsed)
        {
            ScannedEventCount = scannedEventCount;
            MatchingEventCount = matchingEventCount;
            UncachedSegmentsScanned = uncachedSegmentsScanned;
            Elapsed = elapsed;
        }
    }
}
