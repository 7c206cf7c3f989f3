/*
 * Holds one cached slice's result row together with its start, its creation time, and a last-use
 * time that begins at creation. MarkUsed replaces the last-use ticks atomically, so concurrent
 * lookups can record use. Clean compares both times against its age limits.
 */
using Flare.Queries.Executor;
using System;
using System.Threading;

namespace Flare.Queries.Caching
{
    using Row = Flare.Queries.Executor.Row;

    internal class TemporalResultCacheEntry
    {
        private long _lastUsedTicks;

        public TemporalResultCacheEntry(DateTime sliceStartUtc, Row row, DateTime createdAtUtc)
        {
            if (!row.HasValues)
                throw new ArgumentException("The cached row must not be empty", nameof(row));

            Row = row;
            SliceStartUtc = sliceStartUtc;
            CreatedAtUtc = createdAtUtc;
            _lastUsedTicks = createdAtUtc.Ticks;
        }

        public Row Row { get; }
        public DateTime SliceStartUtc { get; }
        public DateTime CreatedAtUtc { get; }
        public DateTime LastUsedUtc => new(_lastUsedTicks, DateTimeKind.Utc);

        public void MarkUsed(DateTime utcNow)
            => Interlocked.Exchange(ref _lastUsedTicks, utcNow.Ticks);
    }
}
