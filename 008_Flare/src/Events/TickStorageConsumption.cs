/*
 * Records per-tick byte counts from the native store in four separate categories, keyed by the
 * tick's start time, as returned by a storage consumption query.
 */
using System;

namespace Flare.Events
{
    /// <summary>
    /// Bytes held by the native store for one storage tick.
    /// </summary>
    public readonly struct TickStorageConsumption
    {
        public TickStorageConsumption(DateTime tickStart, ulong bufferedBytes, ulong unindexedBytes, ulong indexedBytes, ulong outdatedBytes)
        {
            TickStart = tickStart;
            BufferedBytes = bufferedBytes;
            UnindexedBytes = unindexedBytes;
            IndexedBytes = indexedBytes;
            OutdatedBytes = outdatedBytes;
        }

        public DateTime TickStart { get; }
        public ulong BufferedBytes { get; }
        public ulong UnindexedBytes { get; }
        public ulong IndexedBytes { get; }
        public ulong OutdatedBytes { get; }
    }
}
