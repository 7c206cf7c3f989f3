/*
 * Query counters and the last key read, if any; ScanCount adds hits and misses, so 3 and 5 give 8.
 */
namespace Flare;

public struct QueryStatistics {
    public QueryStatistics(Key? lastReadKey, UInt64 hitCount, UInt64 missCount) {
        LastReadKey = lastReadKey;
        HitCount = hitCount;
        MissCount = missCount;
    }

    public Key? LastReadKey { get; }
    public UInt64 HitCount { get; }
    public UInt64 MissCount { get; }
    public UInt64 ScanCount { get { return HitCount + MissCount; } }
}
