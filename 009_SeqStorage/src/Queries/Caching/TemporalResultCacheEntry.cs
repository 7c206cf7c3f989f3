/*
 * Holds one cached time-slice row with its creation time and a last-used time. Last-used is kept
 * as ticks so concurrent readers can update it atomically through MarkUsed.
 */
using System;
using Seq.Storage.Queries.Executor;

namespace Seq.Storage.Queries.Caching
{
    class TemporalResultCacheEntry
    {
        long _lastUsedTicks;

        public TemporalResultCacheEntry(DateTime sliceStartUtc, Row row, DateTime createdAtUtc)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            Row = row;
            SliceStartUtc = sliceStartUtc;
            CreatedAtUtc = createdAtUtc;
            // Starting last-used at creation gives an entry that is never read a defined idle age.
            _lastUsedTicks = createdAtUtc.Ticks;
        }

        public Row Row { get; }
        public DateTime SliceStartUtc { get; }
        public DateTime CreatedAtUtc { get; }
        public DateTime LastUsedUtc => new DateTime(_lastUsedTicks, DateTimeKind.Utc);

        public void MarkUsed(DateTime utcNow)
        {
            System.Threading.Interlocked.Exchange(ref _lastUsedTicks, utcNow.Ticks);
        }
    }
}
