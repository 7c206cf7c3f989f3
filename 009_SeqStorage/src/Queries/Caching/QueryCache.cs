using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Storage.Counters;
using Seq.Storage.Queries.Executor;
using Seq.Storage.Queries.Planner;
using Seq.Storage.Util.Time;

namespace Seq.Storage.Queries.Caching
{
    /// <summary>
    /// Maps a time-slicing plan's cache key to a per-key TemporalResultCache and buffers range
    /// invalidations until Clean applies them.
    /// </summary>
    class QueryCache
    {
        /*
         *  The idea here is to accelerate the sorts of queries that drive dashboards; time-based queries arranged
         *  by count, level, event type, and so on.
         */

        static readonly TimeSpan IgnoredInvalidationStart = TemporalResultCache.NoCacheInterval.Add(TimeSpan.FromMinutes(1));

        /// <summary>
        /// Above HardCacheSizeLimit no new lookups are served; Clean trims back to
        /// IdealCacheSizeLimit by last use.
        /// </summary>
        const int HardCacheSizeLimit = 1000,
                  IdealCacheSizeLimit = 200,
                  HardInvalidationsSizeLimit = 10000;

        readonly object _sync = new object();
        readonly ConcurrentDictionary<string, TemporalResultCache> _caches = new ConcurrentDictionary<string, TemporalResultCache>();
        readonly ConcurrentQueue<Tuple<DateTime?, DateTime?>> _invalidations = new ConcurrentQueue<Tuple<DateTime?, DateTime?>>();

        bool _cleaning;

        readonly IClock _clock;
        readonly SharedCounters _sharedCounters;

        public QueryCache(IClock clock, SharedCounters sharedCounters)
        {
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            if (sharedCounters == null) throw new ArgumentNullException(nameof(sharedCounters));
            _clock = clock;
            _sharedCounters = sharedCounters;
        }

        public TemporalResultCache TryGetTemporalResultCache(QueryPlan plan, DateTime rangeStartUtc)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));

            var ts = plan as TimeSlicingPlan;

            // Cachability problem #1: aggregations without time slicing, or that aren't aligned to a 1-minute
            // boundary, are not cached at all.
            if (ts == null)
                return null;

            // Cachability problem #2: aggregations that specify their own time filters will block caching
            if (ts.TemporalResultCacheKey == null)
                return null;

            // Slices shorter than a minute are never cached.
            if (ts.Interval < TimeSpan.FromMinutes(1))
                return null;

            // Cachability problem #3: range start must be on a whole minute boundary
            if (rangeStartUtc.Second != 0 || rangeStartUtc.Millisecond != 0)
                return null;

            // Cachability problem #4: calculations with coarse time slicing must not start on minutes that are
            // not evenly divisible by 5
            if (ts.Interval >= TimeSpan.FromHours(1) && rangeStartUtc.Minute % 5 != 0)
                return null;

            // Once over the hard limit, even existing keys return null until Clean trims the
            // count.
            if (_caches.Count > HardCacheSizeLimit)
                return null;

            TemporalResultCache Make(string k) => new TemporalResultCache(ts.Interval, _clock, _sharedCounters.QueryCacheTimeSliceHits);

            // A refresh plan always replaces the cache for its key with an empty one, dropping
            // earlier slices.
            var cache = ts.IsForRefresh ? 
                _caches.AddOrUpdate(ts.TemporalResultCacheKey, Make, (k, existing) => Make(k)) :
                _caches.GetOrAdd(ts.TemporalResultCacheKey, Make);

            cache.MarkUsed();

            return cache;
        }

        public void InvalidateRange(DateTime? rangeStartUtc, DateTime? rangeEndUtc)
        {
            // If we're looking at a new event, we can just ignore the request.
            var now = _clock.UtcNow;
            // Ranges starting within NoCacheInterval plus one minute of now (16 minutes) are
            // skipped, as Add never stores slices that recent. A null start is never skipped.
            if (rangeStartUtc.HasValue && rangeStartUtc.Value > now - IgnoredInvalidationStart)
                return;

            _sharedCounters.QueryCacheInvalidations.Measure(1);

            // Past 10000 queued ranges, new invalidations are counted but dropped.
            if (_invalidations.Count > HardInvalidationsSizeLimit)
                return;

            _invalidations.Enqueue(Tuple.Create(rangeStartUtc, rangeEndUtc));
        }
        
        public void Clean()
        {
            // avoid reentrancy for this - probably overkill
            lock(_sync)
            {
                // A second caller returns at once while a clean is running; anything it would have
                // dequeued waits for the next call.
                if (_cleaning)
                    return;
                _cleaning = true;
            }

            try
            {
                // Calculate time range invalidations
                List<Tuple<DateTime?, DateTime?>> queuedItems = new List<Tuple<DateTime?, DateTime?>>(_invalidations.Count);
                while (_invalidations.TryDequeue(out var range))
                    queuedItems.Add(range);

                // The queue is drained before this check so invalidations do not build up while
                // there are no caches.
                if (_caches.Count == 0)
                    return;

                // conservative cleaning if we have any incomplete invalidations known
                if (queuedItems.Any(i => !i.Item1.HasValue || !i.Item2.HasValue))
                {
                    // Any open-ended range cannot be bounded, so every cache is dropped.
                    _caches.Clear();
                    return;
                }

                // Calculate the minimal set of optimized invalidations
                var invalidations = CoalesceTimeRanges(queuedItems.Select(i => Tuple.Create(i.Item1.Value, i.Item2.Value)));

                // Trim the least recently used caches if needed
                if (_caches.Count > IdealCacheSizeLimit)
                {
                    // Keeps the 200 most recently used caches; the key list is copied with ToArray
                    // before removal begins.
                    foreach (var cacheKey in _caches.Select(c => new { c.Value.LastUsedUTc, Key = c.Key }).OrderByDescending(ck => ck.LastUsedUTc).Skip(IdealCacheSizeLimit).Select(ck => ck.Key).ToArray())
                        _caches.TryRemove(cacheKey, out _);
                }

                // Clean up each cache
                foreach(var cache in _caches)
                    cache.Value.Clean(invalidations);
            }
            finally
            {
                lock(_sync)
                    _cleaning = false;
            }
        }

        /// <summary>
        /// Widens ranges to whole hours and merges overlapping or touching ones into a sorted,
        /// disjoint list; e.g. 10:20-10:40 and 11:05-11:10 become 10:00-12:00.
        /// </summary>
        static Tuple<DateTime, DateTime>[] CoalesceTimeRanges(IEnumerable<Tuple<DateTime, DateTime>> ranges)
        {
            // Split everything up into hourly buckets, then coalesce it
            var intermediate = ranges
                .Select(i => new {from = Hour(i.Item1), to = Hour(i.Item2).AddHours(1)})
                .Distinct()
                // group by the left hand of the range and merge everything to the right such that groups are disjoint
                .GroupBy(i => i.from)
                .Select(g => new { from = g.Key, to = g.Max(a => a.to) })
                // then group by the right hand of the range and merge everything to the left such that groups are disjoint
                .GroupBy(i => i.to)
                .Select(g => new { from = g.Min(a => a.from), to = g.Key })
                .OrderBy(i => i.from)
                .ToList();

            // Now coalesce
            while (true)
            {
                var changed = false;
                // Merging changes Count during the scan, so the outer loop repeats until a pass
                // makes no change.
                for (int i = 0; i < intermediate.Count - 1; i++)
                {
                    var a = intermediate[i];
                    var b = intermediate[i + 1];

                    // Ranges that touch (b.from == a.to) are merged as well.
                    if (b.from <= a.to)
                    {
                        // collapse right
                        intermediate[i] = new { from = a.from, to = b.to > a.to ? b.to : a.to };
                        intermediate.RemoveAt(i + 1);
                        changed = true;
                    }
                }

                if (!changed)
                    break;
            }

            return intermediate.Select(i => Tuple.Create(i.from, i.to)).ToArray();
        }

        /// <summary>
        /// Truncates to the hour and keeps Kind, so results compare the same way as the inputs.
        /// </summary>
        static DateTime Hour(DateTime value) => new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Kind);
    }
}
