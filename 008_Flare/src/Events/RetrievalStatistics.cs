using System;

namespace Flare.Events
{
    /// <summary>
    /// Counters filled in as a range is read, shared by the reads that make up one retrieval.
    /// </summary>
    public class RetrievalStatistics
    {
        public EndCondition EndCondition { get; set; }
        public ulong ScannedEventCount { get; set; }
        public ulong MatchingEventCount { get; set; }
        public Guid? LastReadKey { get; set; }
        public bool UncachedSegmentsScanned { get; set; }
    }
}
