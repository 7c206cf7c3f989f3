/*
 * Immutable record of one event retrieval: time taken, number of events scanned, how the retrieval
 * ended, the last event key read, and whether uncached segments were scanned. The constructor
 * rejects Guid.Empty as a key. A present LastReadKey is therefore non-empty, and null means no key
 * was recorded.
 */
using System;

namespace Seq.Storage.Queries.Deprecated
{
    public class EventRetrievalStatistics
    {
        private readonly TimeSpan _elapsed;
        private readonly long _scannedEvents;
        private readonly EventRetrievalEndCondition _endCondition;
        private readonly Guid? _lastReadKey;
        private readonly bool _uncachedSegmentsScanned;

        public EventRetrievalStatistics(TimeSpan elapsed,
            long scannedEvents,
            EventRetrievalEndCondition endCondition,
            Guid? lastReadKey,
            bool uncachedSegmentsScanned)
        {
            // A null key is allowed; only a present Guid.Empty throws ArgumentException.
            if (lastReadKey.HasValue && lastReadKey == Guid.Empty)
                throw new ArgumentException("Guid.Empty is invalid as an event key");

            _elapsed = elapsed;
            _scannedEvents = scannedEvents;
            _endCondition = endCondition;
            _lastReadKey = lastReadKey;
            _uncachedSegmentsScanned = uncachedSegmentsScanned;
        }

        public TimeSpan Elapsed
        {
            get { return _elapsed; }
        }

        public long ScannedEvents
        {
            get { return _scannedEvents; }
        }

        public EventRetrievalEndCondition EndCondition
        {
            get { return _endCondition; }
        }

        public Guid? LastReadKey
        {
            get { return _lastReadKey; }
        }

        public bool UncachedSegmentsScanned
        {
            get { return _uncachedSegmentsScanned; }
        }
    }
}
