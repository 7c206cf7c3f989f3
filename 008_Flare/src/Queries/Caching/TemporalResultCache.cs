/*
 * Caches query result rows per fixed-length time slice, in a concurrent dictionary keyed by exact
 * slice start. GetPartitions splits a requested range into cached slices and merged runs of
 * uncached slices, counting hits and stamping entry use times as cached partitions are produced.
 * Add stores one slice's row unless it ends too close to now, is too large, or the cache is over
 * its size limit. Clean evicts entries by age, by idle time, and by overlap with invalidated
 * ranges. MarkUsed and LastUsedUTc track when the cache as a whole was last used.
 */
using Flare.Diagnostics.Counters;
using Flare.Queries.Executor;
using Flare.Time;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace Flare.Queries.Caching
{
    using Row = Flare.Queries.Executor.Row;

    internal class TemporalResultCache
    {
        /// <summary>
        /// Add refuses any slice whose end lies later than this long before the current clock time.
        /// </summary>
        public static readonly TimeSpan NoCacheInterval = TimeSpan.FromMinutes(15);

        private static readonly TimeSpan AbsoluteMaximumAge = TimeSpan.FromDays(8) + TimeSpan.FromHours(1); // To cover possible variations in daylight saving
        private static readonly TimeSpan MaximumTimeSinceLastUse = TimeSpan.FromHours(27);  // To cover possible variations in daylight saving
        /// <summary>
        /// Add checks Count &gt; limit, so storing still succeeds when the cache holds exactly
        /// 10000 entries.
        /// </summary>
        private const int HardEntriesSizeLimit = 10000;

        private readonly IClock _clock;
        private readonly TimeSpan _interval;
        private readonly RateCounter _queryCacheTimeSliceHits;
        /// <summary>
        /// Cache-wide last use in UTC ticks, written atomically by MarkUsed and read back by
        /// LastUsedUTc.
        /// </summary>
        private long _lastUsedTicks;
        private readonly ConcurrentDictionary<DateTime, TemporalResultCacheEntry> _entries = new();

        public TemporalResultCache(TimeSpan interval, IClock clock, RateCounter queryCacheTimeSliceHits)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _queryCacheTimeSliceHits = queryCacheTimeSliceHits ?? throw new ArgumentNullException(nameof(queryCacheTimeSliceHits));
            _interval = interval;
        }

        public IEnumerable<TemporalResultPartition> GetPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc, bool timeOrderDescending)
        {
            // Descending order is the ascending sequence reversed, so both directions produce the
            // same partition boundaries.
            if (!timeOrderDescending)
                return TimeAscendingPartitions(rangeStartUtc, rangeEndUtc);
            else
                return TimeDescendingPartitions(rangeStartUtc, rangeEndUtc);
        }

        private IEnumerable<TemporalResultPartition> TimeDescendingPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc)
            => TimeAscendingPartitions(rangeStartUtc, rangeEndUtc).Reverse().ToArray();

        private IEnumerable<TemporalResultPartition> TimeAscendingPartitions(DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            // Slices are stepped from rangeStartUtc in whole intervals and looked up by exact
            // start. With one-hour slices, range 00:00 to 03:30, and 01:00 and 02:00 cached, the
            // result is gap [00:00,01:00), two cached slices, then gap [03:00,03:30).
            var sliceStart = rangeStartUtc;

            // The do-while yields at least one partition; with a positive interval, an empty range
            // gives one zero-length uncached partition.
            do
            {
                // A cached slice is used only if it ends within the range, so a trailing partial
                // slice always takes the uncached branch.
                if (sliceStart + _interval <= rangeEndUtc && _entries.TryGetValue(sliceStart, out var column))
                {
                    // Slice is cached
                    var sliceEnd = sliceStart.Add(_interval);

                    column.MarkUsed(_clock.UtcNow);
                    _queryCacheTimeSliceHits.Measure(1);

                    yield return new TemporalResultPartition(sliceStart, sliceEnd, column.Row);

                    sliceStart = sliceEnd;
                }
                else
                {
                    // First missing slice
                    var sliceEnd = sliceStart.Add(_interval);
                    // The end is clamped to rangeEndUtc so a gap never extends past the range. The
                    // default row marks the partition as uncached.
                    var partition = new TemporalResultPartition(sliceStart, new DateTime(Math.Min(sliceEnd.Ticks, rangeEndUtc.Ticks), DateTimeKind.Utc), default);
                    sliceStart = sliceEnd;

                    // Any further missing slices
                    while (!_entries.TryGetValue(sliceStart, out _))
                    {
                        sliceStart = sliceStart.Add(_interval);
                        // Consecutive missing slices are merged into one gap. The loop stops at
                        // the next cached key or once the range end is reached.
                        partition = partition.ExtendEnd(new DateTime(Math.Min(sliceStart.Ticks, rangeEndUtc.Ticks), DateTimeKind.Utc));

                        if (sliceStart >= rangeEndUtc)
                            break;
                    }

                    yield return partition;
                }
            }
            while (sliceStart < rangeEndUtc);
        }

        public void MarkUsed()
            => Interlocked.Exchange(ref _lastUsedTicks, _clock.UtcNow.Ticks);

        public DateTime LastUsedUTc => new(_lastUsedTicks, DateTimeKind.Utc);

        public void Add(TemporalResultPartition partition, DateTime sliceStartUtc, Row row)
        {
            if (!row.HasValues)
                throw new ArgumentException("The cached row must not be empty", nameof(row));

            // Ensure slice is within range
            var sliceEndUtc = sliceStartUtc + _interval;

            // Only the slice end is checked against the partition; a slice running past the
            // partition's end is dropped silently.
            if (sliceEndUtc > partition.RangeEndUtc)
                return; // Slice is outside range

            // With the clock at 12:00, any slice ending after 11:45 is not stored.
            if (sliceEndUtc > _clock.UtcNow.Add(-NoCacheInterval))
                // Slice overlaps NoCacheInterval
                return;

            if (_entries.Count > HardEntriesSizeLimit)
                // Cache is full. Clean should release space.
                return;

            // Prevent potentially overly long caching calculations
            if (IsCacheable(row))
                _entries.TryAdd(sliceStartUtc, new TemporalResultCacheEntry(sliceStartUtc, row, _clock.UtcNow));
        }

        /// <summary>
        /// Below the top level, only the first child and the first grandchild are inspected. More
        /// than 1000 children, or more than 100 under either of those, makes the row uncacheable.
        /// </summary>
        private static bool IsCacheable(Row row)
        {
            // Prevent caching too many descendants
            if (row.Children?.Length > 1000)
                return false;

            // Larger rows can lead to memory and performance issues
            if (row.Children?.Length > 0)
            {
                if (row.Children[0].Children?.Length > 100) return false;

                if (row.Children[0].Children?.Length > 0)
                {
                    if (row.Children[0].Children?[0].Children?.Length > 100) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The invalidations must be sorted so that one forward-moving index can pair them with
        /// slices in key order; each tuple is read as (start, end).
        /// </summary>
        public void Clean(Tuple<DateTime, DateTime>[] orderedInvalidations)
        {
            var nowUtc = _clock.UtcNow;
            var oldestInvalidation = nowUtc - AbsoluteMaximumAge;
            var leastRecentlyUsableTimestamp = nowUtc - MaximumTimeSinceLastUse;
            var invalidationIndex = 0;

            // Iterates a sorted snapshot, so removals made during the loop do not disturb the
            // enumeration.
            foreach (var (sliceStartUtc, column) in _entries.ToArray().OrderBy(e => e.Key))
            {
                var leniency = TimeSpan.Zero;

                // For slices longer than six hours, one minute of leniency is added per day of
                // slice age, never negative. A slice that started ten days ago gets ten extra
                // minutes against both limits.
                if (_interval > TimeSpan.FromHours(6))
                    leniency = TimeSpan.FromMinutes(Math.Max(0, (nowUtc - sliceStartUtc).TotalDays));

                if (column.CreatedAtUtc.Add(leniency) < oldestInvalidation || column.LastUsedUtc.Add(leniency) < leastRecentlyUsableTimestamp)
                {
                    _entries.TryRemove(sliceStartUtc, out _);
                    continue;
                }

                if (invalidationIndex >= orderedInvalidations.Length)
                    continue;

                // Skips invalidations that end before this slice starts; because keys ascend, such
                // invalidations cannot reach any later slice either.
                while (invalidationIndex < orderedInvalidations.Length && sliceStartUtc > orderedInvalidations[invalidationIndex].Item2)
                    invalidationIndex++;

                // Only the current invalidation is tested. With one-hour slices, invalidation
                // (01:30, 02:00) is not skipped for slice 02:00, since 02:00 is not after 02:00,
                // and because 03:00 > 01:30 the slice is removed.
                if (invalidationIndex < orderedInvalidations.Length && sliceStartUtc + _interval > orderedInvalidations[invalidationIndex].Item1)
                {
                    // Invalidation overlaps with current cached slice
                    _entries.TryRemove(sliceStartUtc, out _);
                }
            }
        }
    }
}
