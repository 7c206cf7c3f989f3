/*
 * Accumulates the results of one query: events scanned and matched, the last key read, why
 * scanning stopped, and whether uncached segments were touched; EventStore threads one instance
 * through every segment.
 */
using System;

namespace Seq.Storage.Events
{
    public class RetrievalStatistics
    {
        Guid? _lastReadKey;

        public long ScannedEventCount { get; set; }
        public long MatchingEventCount { get; set; }
        public EndCondition EndCondition { get; set; }

        public Guid? LastReadKey
        {
            get { return _lastReadKey; }
            set
            {
                // Null clears the key; only Guid.Empty is refused.
                if (value.HasValue && value == Guid.Empty)
                    throw new InvalidOperationException("Guid.Empty is not valid as an event key");
                _lastReadKey = value;
            }
        }

        /// <summary>
        /// When true, uncached time segments were read to answer the query.
        /// </summary>
        public bool UncachedSegmentsScanned { get; set; }
    }
}
