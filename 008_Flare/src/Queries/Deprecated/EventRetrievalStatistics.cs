using System;

namespace Flare.Queries.Deprecated;

/// <summary>
///     Stores statistics about an event retrieval.
/// </summary>
public class EventRetrievalStatistics {
    /// <summary>
    ///     Creates an instance of <see cref="EventRetrievalStatistics" />.
    /// </summary>
    /// <param name="elapsed">Elapsed time spent retrieving.</param>
    /// <param name="scannedEvents">Number of scanned events, including unreturned ones.</param>
    /// <param name="endCondition">Retrieval end condition.</param>
    /// <param name="lastReadKey">The last read event key.</param>
    /// <param name="uncachedSegmentsScanned">Whether files found on disk were scanned.</param>
    public EventRetrievalStatistics(TimeSpan elapsed,
                                    ulong scannedEvents,
                                    EventRetrievalEndCondition endCondition,
                                    Guid? lastReadKey,
                                    bool uncachedSegmentsScanned) {
        // An empty GUID is rejected; use null for no key.
        if (lastReadKey == Guid.Empty) {
            throw new ArgumentException("`Guid.Empty` is invalid as an event key.");
        }

        Elapsed = elapsed;
        ScannedEvents = scannedEvents;
        EndCondition = endCondition;
        LastReadKey = lastReadKey;
        UncachedSegmentsScanned = uncachedSegmentsScanned;
    }

    /// <summary>
    ///     Elapsed time spent retrieving.
    /// </summary>
    public TimeSpan Elapsed { get; }

    /// <summary>
    ///     Number of scanned events, including unreturned ones.
    /// </summary>
    public ulong ScannedEvents { get; }

    /// <summary>
    ///     Condition causing retrieval to end.
    /// </summary>
    public EventRetrievalEndCondition EndCondition { get; }

    /// <summary>
    ///     Last read event key if any events were scanned.
    /// </summary>
    public Guid? LastReadKey { get; }

    /// <summary>
    ///     Whether files found on disk were scanned.
    /// </summary>
    public bool UncachedSegmentsScanned { get; }
}
