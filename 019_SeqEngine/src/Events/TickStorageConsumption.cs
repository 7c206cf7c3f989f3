/*
 * Records one tick's storage use as seven byte counters, split by storage state, and merges ticks.
 * WithAdded keeps this tick's start and sums each counter pairwise. For example, 10 buffered bytes
 * plus 5 gives 15, with the other counters added the same way. IsEmpty holds when all counters sum
 * to zero.
 */
using System;

namespace Seq.Engine.Events;

public readonly struct TickStorageConsumption
{
    public DateTime TickStart { get; }

    public ulong BufferedBytes { get; }
    public ulong UnindexedBytes { get; }
    public ulong IndexedBytes { get; }
    public ulong OutdatedBytes { get; }
    public ulong IndexBytes { get; }
    public ulong ColumnBufferBytes { get; }
    public ulong ColumnarBytes { get; }

    /// <summary>
    /// Sum of all seven counters, used only by IsEmpty.
    /// </summary>
    ulong TotalBytes => BufferedBytes + UnindexedBytes + IndexedBytes + OutdatedBytes + IndexBytes + ColumnBufferBytes + ColumnarBytes;

    public bool IsEmpty => TotalBytes == 0;

    public TickStorageConsumption(DateTime tickStart, ulong bufferedBytes, ulong unindexedBytes, ulong indexedBytes, ulong outdatedBytes, ulong indexBytes, ulong columnBufferBytes, ulong columnarBytes)
    {
        TickStart = tickStart;
        BufferedBytes = bufferedBytes;
        UnindexedBytes = unindexedBytes;
        IndexedBytes = indexedBytes;
        OutdatedBytes = outdatedBytes;
        IndexBytes = indexBytes;
        ColumnBufferBytes = columnBufferBytes;
        ColumnarBytes = columnarBytes;
    }

    /// <summary>
    /// Passed by in reference to avoid copying the struct; the other tick's start time is ignored.
    /// </summary>
    public TickStorageConsumption WithAdded(in TickStorageConsumption other)
    {
        return new TickStorageConsumption(
            TickStart,
            BufferedBytes + other.BufferedBytes,
            UnindexedBytes + other.UnindexedBytes,
            IndexedBytes + other.IndexedBytes,
            OutdatedBytes + other.OutdatedBytes,
            IndexBytes + other.IndexBytes,
            ColumnBufferBytes + other.ColumnBufferBytes,
            ColumnarBytes + other.ColumnarBytes
        );
    }
}
