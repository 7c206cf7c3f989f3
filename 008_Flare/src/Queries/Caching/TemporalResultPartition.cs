/*
 * A time range produced by TemporalResultCache. It carries the cached row when served from cache,
 * or a default row for a gap; IsCached reports whether that row has values. ExtendEnd returns a
 * copy with a new end and the same start and row.
 */
using Flare.Queries.Executor;
using System;

namespace Flare.Queries.Caching
{
    using Row = Flare.Queries.Executor.Row;

    internal readonly struct TemporalResultPartition
    {
        public TemporalResultPartition(DateTime rangeStartUtc, DateTime rangeEndUtc, Row cachedRow)
        {
            RangeStartUtc = rangeStartUtc;
            RangeEndUtc = rangeEndUtc;
            CachedRow = cachedRow;
        }

        public bool IsCached => CachedRow.HasValues;
        public Row CachedRow { get; }
        public DateTime RangeStartUtc { get; }
        public DateTime RangeEndUtc { get; }

        public TemporalResultPartition ExtendEnd(DateTime rangeEndUtc)
            => new(RangeStartUtc, rangeEndUtc, CachedRow);
    }
}
