namespace Flare.Native;

/// <summary>
/// Information about the last key read during a search and some statistics about
/// the amount of work performed while executing the query.
/// </summary>
public struct QueryStatistics
{
    /// <summary>
    /// ScanCount is HitCount plus MissCount. For example, 3 hits and 5 misses give a ScanCount of
    /// 8.
    /// </summary>
    public QueryStatistics(
        Key? lastReadKey,
        ulong hitCount,
        ulong missCount)
    {
        LastReadKey = lastReadKey;
        HitCount = hitCount;
        MissCount = missCount;
    }

    /// <summary>
    /// Gets the key of the last matching row we were able to read.
    /// </summary>
    public Key? LastReadKey { get; }

    /// <summary>
    /// Gets the number of matching rows that were scanned by the query.
    /// </summary>
    public ulong HitCount { get; }

    /// <summary>
    /// Gets the number of missed rows that were scanned by the query.
    /// </summary>
    public ulong MissCount { get; }

    /// <summary>
    /// Gets the total number of rows that were scanned by the query.
    /// </summary>
    public ulong ScanCount => HitCount + MissCount;
}
