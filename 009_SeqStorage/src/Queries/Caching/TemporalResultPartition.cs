/*
 * Describes one time range of a query result, either backed by an already cached row or left to be
 * computed. Instances are immutable, so widening a range yields a new value.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Seq.Storage.Queries.Executor;

namespace Seq.Storage.Queries.Caching
{
    struct TemporalResultPartition
    {
        public TemporalResultPartition(DateTime rangeStartUtc, DateTime rangeEndUtc, Row cachedRow = null)
        {
            RangeStartUtc = rangeStartUtc;
            RangeEndUtc = rangeEndUtc;
            CachedRow = cachedRow;
        }

        /// <summary>
        /// A null row marks a range that still has to be queried.
        /// </summary>
        public bool IsCached => CachedRow != null;
        public Row CachedRow { get; }

        public DateTime RangeStartUtc { get; }
        public DateTime RangeEndUtc { get; }

        /// <summary>
        /// The cached row is carried over unchanged, so extending a cached partition keeps it
        /// cached.
        /// </summary>
        public TemporalResultPartition ExtendStart(DateTime rangeStartUtc) =>
            new TemporalResultPartition(rangeStartUtc, RangeEndUtc, CachedRow);

        public TemporalResultPartition ExtendEnd(DateTime rangeEndUtc) =>
            new TemporalResultPartition(RangeStartUtc, rangeEndUtc, CachedRow);
    }
}
