using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Seq.Storage.Counters;
using Seq.Storage.Queries.Executor;
using Seq.Storage.Util.Time;

namespace Seq.Storage.Queries.Caching
{
    /// <summary>
    /// Holds one cached row per time slice, keyed by slice start, for one cache key and interval.
    /// </summary>
    class TemporalResultCache
    {
        // time since a cached item has been invalidated (for the purpose of cache cleaning)
        // before it can be used again
        public static readonly TimeSpan NoCacheInterval = TimeSpan.FromMinutes(15);

        // specific cache entries have a shortish life, so that we can avoid indefinitely stale caches for rare combinations
        // arround the edges of calculations that don't get a lot of traffic
        public static readonly TimeSpan AbsoluteMaximumAge = TimeSpan.FromHours(17);
        public static readonly TimeSpan MaximumTimeSinceLastUse = TimeSpan.FromMinutes(90);

        const int HardEntriesSizeLimit = 10000;
        
        readonly IClock _clock;
        readonly TimeSpan _interval;
        readonly ConcurrentDictionary<DateTime, TemporalResultCacheEntry> _entries = new ConcurrentDictionary<DateTime, TemporalResultCacheEntry>();
        readonly RateCounter _queryCacheTimeSliceHits;

        long _lastUsedTicks;

        public TemporalResultCache(TimeSpan interval, IClock clock, RateCounter queryCacheTimeSliceHits)
        {
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            if (queryCacheTimeSliceHits == null) throw new ArgumentNullException(nameof(queryCacheTimeSliceHits));
            _clock = clock;
            _queryCacheTimeSliceHits = queryCacheTimeSliceHits;
            _interval = interval;
        }

        // If range is time-descending, then partitions should be yielded in descending (reverse) time order to
        // allow lazy evaluation
        public IEnumerable<TemporalResultPartition> GetPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc, bool timeOrderDescending)
        {
            if (!timeOrderDescending)
                return TimeAscendingPartitions(rangeStartUtc, rangeEndUtc);
            
            return TimeDescendingPartitions(rangeStartUtc, rangeEndUtc);
        }

        IEnumerable<TemporalResultPartition> TimeDescendingPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            // The ascending sequence is fully materialized and reversed, so descending callers get
            // no lazy evaluation.
            return TimeAscendingPartitions(rangeStartUtc, rangeEndUtc).Reverse().ToArray();
        }

        IEnumerable<TemporalResultPartition> TimeAscendingPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            // pull out as many uncached ranges and cached results as possible
            var sliceStart = rangeStartUtc;

            do
            {
                // if theres a cached entry here, we want to yield it and move on
                if (sliceStart + _interval <= rangeEndUtc && _entries.TryGetValue(sliceStart, out var entry))
                {
                    var nextStart = sliceStart.Add(_interval);

                    entry.MarkUsed(_clock.UtcNow);

                    _queryCacheTimeSliceHits.Measure(1);
                    
                    yield return new TemporalResultPartition(sliceStart, nextStart, entry.Row);

                    sliceStart = nextStart;
                    continue;
                }

                // otherwise we need to see how much we can run as a single query
                var nextCachedBucketStart = sliceStart.Add(_interval);
                // An uncached run starts with one slice, clipped at rangeEndUtc.
                var partition = new TemporalResultPartition(sliceStart, new DateTime(Math.Min(nextCachedBucketStart.Ticks, rangeEndUtc.Ticks), DateTimeKind.Utc));

                sliceStart = nextCachedBucketStart;

                // keep extending the run until we hit the ending range, or hit another cache entry
                do
                {
                    // This check looks up the slice at sliceStart, which advances with the run.
                    if (_entries.TryGetValue(sliceStart, out _))
                        break;

                    // Each extension adds one interval, clipped at rangeEndUtc; e.g. with a 1h
                    // interval and end 12:30, a run from 10:00 ends at 11:00, then 12:00, then
                    // 12:30.
                    partition = partition.ExtendEnd(new DateTime(Math.Min(sliceStart.Add(_interval).Ticks, rangeEndUtc.Ticks), DateTimeKind.Utc));
                    sliceStart = sliceStart.Add(_interval);
                }
                while (sliceStart < rangeEndUtc);
                
                yield return partition;
            }
            while (sliceStart < rangeEndUtc);
        }

        public void MarkUsed()
        {
            System.Threading.Interlocked.Exchange(ref _lastUsedTicks, _clock.UtcNow.Ticks);
        }

        /// <summary>
        /// Read without Interlocked; ticks are 64-bit, so this may tear on 32-bit processes.
        /// </summary>
        public DateTime LastUsedUTc => new DateTime(_lastUsedTicks, DateTimeKind.Utc);

        public void Add(TemporalResultPartition partition, DateTime sliceStartUtc, Row row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));

            // Only complete slices go in; a slice that ends past the partition end or within 15
            // minutes of now is not added.
            var sliceEndUtc = sliceStartUtc + _interval;

            // ignore errors from the tail that we can't know about
            if (sliceEndUtc > partition.RangeEndUtc)
                return;

            // ignore rows that might not be settled yet
            if (sliceEndUtc > _clock.UtcNow.Add(-NoCacheInterval))
                return;

            // Past 10000 entries, new rows are dropped instead of evicting old ones.
            if (_entries.Count > HardEntriesSizeLimit)
                return;

            // TryAdd keeps the first row stored for a slice start.
            if (IsCacheable(row))
                _entries.TryAdd(sliceStartUtc, new TemporalResultCacheEntry(sliceStartUtc, row, _clock.UtcNow));
        }

        /// <summary>
        /// Rows with more than 1000 children, or whose first child or that child's first cell has
        /// more than 100 children, are rejected.
        /// </summary>
        static bool IsCacheable(Row row)
        {
            // if the time-series row is too wide...
            if (row.Children?.Length > 1000)
                return false;

            // ... or if there's too much data
            // (here we check the first *and* last elements incase there's an uncommonly high amount of data in the (count) column
            // when the number of result rows is right at the time-series cutoff, i.e. 12)

            if (row.Children != null && row.Children.Length > 0)
            {
                var firstRow = row.Children[0];
                if (firstRow.Children?.Length > 100)
                    return false;

                if (firstRow.Children != null && firstRow.Children.Length > 0)
                {
                    var cell = firstRow.Children[0];
                    if (cell.Children?.Length > 100)
                        return false;
                }
            }
            return true;
        }

        public void Clean(Tuple<DateTime, DateTime>[] orderedInvalidations)
        {
            // Remove expired cache entries
            var now = _clock.UtcNow;
            var absoluteMaximumCreatedAtUtc = now - AbsoluteMaximumAge;
            var absoluteMaximumAccessedAtUtc = now - MaximumTimeSinceLastUse;
            var i = 0;
            // Entries are visited in key order so the cursor over the sorted invalidations only
            // moves forward.
            foreach (var cachePair in _entries.OrderBy(e => e.Key).ToArray())
            {
                // This is a bit pretentious, but let's try to back off caches that
                // are completely covered by failing queries instead of just bouncing
                var backoff = TimeSpan.Zero;
                // For intervals over 6 hours, each day of slice age adds one minute of lifetime;
                // e.g. a slice 30 days old lives 30 minutes longer on both limits.
                if (_interval > TimeSpan.FromHours(6))
                    backoff = TimeSpan.FromMinutes(Math.Max(0, (now - cachePair.Key).TotalDays));

                if (cachePair.Value.CreatedAtUtc.Add(backoff) < absoluteMaximumCreatedAtUtc ||
                    cachePair.Value.LastUsedUtc.Add(backoff) < absoluteMaximumAccessedAtUtc)
                {
                    _entries.TryRemove(cachePair.Key, out _);
                    continue;
                }

                if (i < orderedInvalidations.Length)
                {
                    // Skips invalidations that end before this slice starts; the next one overlaps
                    // when it starts before the slice ends.
                    while (i < orderedInvalidations.Length && cachePair.Key > orderedInvalidations[i].Item2)
                        i += 1;

                    if (i < orderedInvalidations.Length && cachePair.Key + _interval > orderedInvalidations[i].Item1)
                        _entries.TryRemove(cachePair.Key, out _);
                }
            }
        }
    }
}
