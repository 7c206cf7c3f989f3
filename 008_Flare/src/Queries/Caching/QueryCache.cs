using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Flare.Queries.Planner;
using Flare.Time;

namespace Flare.Queries.Caching
{
    /// <summary>
    /// Holds one TemporalResultCache per plan cache key and prunes them when events land in time
    /// ranges they cover.
    /// </summary>
    internal class QueryCache
    {
        private readonly IClock _clock;
        private readonly PerformanceCounters _sharedCounters;
        private readonly object _sync = new object();
        /// <summary>
        /// Looked up on every cached query without taking _sync; only Clean takes the lock, and
        /// then only around the _cleaning flag.
        /// </summary>
        private readonly ConcurrentDictionary<string, TemporalResultCache> _caches = new ConcurrentDictionary<string, TemporalResultCache>();
        private readonly ConcurrentQueue<DateTimeRangeBounds> _invalidations = new ConcurrentQueue<DateTimeRangeBounds>();
        private bool _cleaning;

        // 1,000 seems like a reasonable upper bound right now, given that caches are cleared
        // on a separate thread and sometimes a sudden burst of queries can flood the cache,
        // resulting in lots of memory usage. This guard helps prevent that. Under real usage
        // levels, we don't expect to exceed this unless something is really wrong.
        private const int HardCacheSizeLimit = 1000;
        private const int IdealCacheSizeLimit = 200;
        private const int HardInvalidationsSizeLimit = 10000;
        /// <summary>
        /// Invalidations starting after now minus this span are dropped, since no cache holds
        /// results that recent.
        /// </summary>
        private static readonly TimeSpan IgnoredInvalidationStart = TemporalResultCache.NoCacheInterval.Add(TimeSpan.FromMinutes(-1));

        public QueryCache(IClock clock, PerformanceCounters sharedCounters)
        {
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _sharedCounters = sharedCounters ?? throw new ArgumentNullException(nameof(sharedCounters));
        }

        public TemporalResultCache TryGetTemporalResultCache(QueryPlan plan, DateTime rangeStartUtc)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (!(plan is TimeSlicingPlan ts) || ts.TemporalResultCacheKey == null)
            {
                return null;
            }

            const int resolutionInSeconds = 30;

            if (ts.Interval < TimeSpan.FromSeconds(resolutionInSeconds))
            {
                return null;
            }

            // Start must sit on a 30-second boundary: 12:00:30.000 qualifies, but 12:00:37 or
            // 12:00:30.250 does not.
            if (rangeStartUtc.Second % resolutionInSeconds != 0 || rangeStartUtc.Millisecond != 0)
            {
                // To use cache, start ranges must be aligned to the resolution.
                // If you're querying from second 37, tough luck.
                return null;
            }

            // We should try to make sure that our cache hits are aligned nicely so that we can reuse caches
            if (ts.Interval >= TimeSpan.FromHours(1) && rangeStartUtc.Minute % 5 != 0)
            {
                return null;
            }

            // `_caches` is a hot path... This is a way of hard stopping all cached queries when there's a memory crisis!
            if (_caches.Count > HardCacheSizeLimit)
            {
                // The count is read before adding, so concurrent callers can push it slightly past
                // the limit.
                return null;
            }

            TemporalResultCache GetCache(string k) => new TemporalResultCache(ts.Interval, _clock, _sharedCounters.QueryCacheTimeSliceHits);

            // A refresh plan always gets a new cache under its key, discarding any slices cached
            // so far.
            TemporalResultCache cache = ts.IsForRefresh
                ? _caches.AddOrUpdate(ts.TemporalResultCacheKey, GetCache, (k, a) => GetCache(k))
                : _caches.GetOrAdd(ts.TemporalResultCacheKey, GetCache);

            cache.MarkUsed();
            return cache;
        }

        public void InvalidateRange(DateTimeRangeBounds bounds)
        {
            var earliestResultTime = _clock.UtcNow - IgnoredInvalidationStart;

            // Drop invalidations that start within the recent, uncached interval; no cache holds those results
            if (bounds.Start.HasValue && bounds.Start.Value > earliestResultTime)
            {
                return;
            }

            _sharedCounters.QueryCacheInvalidations.Measure(1);

            // An approximate cap: concurrent callers can both pass the check. Beyond it,
            // invalidations are counted but dropped.
            if (_invalidations.Count <= HardInvalidationsSizeLimit)
            {
                _invalidations.Enqueue(bounds);
            }
        }

        public void Clean()
        {
            // Only one pass runs at a time. A call that finds one running returns at once, leaving
            // queued invalidations for the next pass.
            lock (_sync)
            {
                if (_cleaning) return;
                _cleaning = true;
            }

            try
            {
                var invalidationRanges = new List<DateTimeRangeBounds>(_invalidations.Count);

                // The queue is drained even when there are no caches, so it cannot grow between
                // passes.
                while (_invalidations.TryDequeue(out var range))
                {
                    invalidationRanges.Add(range);
                }

                if (_caches.IsEmpty) return;

                // One or more of our query dependency analyses says we might be reading all rows. Invalidate everything!

                if (invalidationRanges.Any(i => !i.Start.HasValue || !i.End.HasValue))
                {
                    _caches.Clear();
                    return;
                }

                var ranges = CoalesceTimeRanges(invalidationRanges.Select(i => Tuple.Create(i.Start!.Value, i.End!.Value)));

                // Prune stale caches if we're over the limit; that'll shed the oldest caches
                if (_caches.Count > IdealCacheSizeLimit)
                {
                    var removeKeys = _caches.Select(c => new { Key = c.Key, LastUsedUTc = c.Value.LastUsedUTc })
                                            .OrderByDescending(ck => ck.LastUsedUTc)
                                            .Skip(IdealCacheSizeLimit)
                                            .Select(ck => ck.Key)
                                            .ToArray();

                    foreach (var k in removeKeys)
                    {
                        _caches.TryRemove(k, out _);
                    }
                }

                foreach (var cache in _caches)
                {
                    cache.Value.Clean(ranges);
                }
            }
            finally
            {
                lock (_sync)
                {
                    _cleaning = false;
                }
            }
        }

        /// <summary>
        /// Example: 10:15–10:40 and 10:50–11:20 widen to 10:00–11:00 and 10:00–12:00. They share a
        /// start, so they join as 10:00–12:00.
        /// </summary>
        private static Tuple<DateTime, DateTime>[] CoalesceTimeRanges(IEnumerable<Tuple<DateTime, DateTime>> ranges)
        {
            // To save CPU-time, we do a range-based coalesce of the time ranges we receive
            // An alg for this is simple:
            // 1. Truncate all ranges to whole hours (making each range larger at either end as needed)
            // 2. For every unique hour of start time, take the last end time
            // 3. For every unique hour of end time, take the first start time
            // This reduces the set of ranges down to only unique ranges
            // 4. Make one final pass to join ranges that are adjacent

            var hourCoalescedRanges = ranges
                                      .Select(i => Tuple.Create(Hour(i.Item1), Hour(i.Item2).AddHours(1)))
                                      .Distinct()
                                      .Select(i => new { from = i.Item1, to = i.Item2 });

            // This step takes one or more ranges (could be something like |--|---| ) and extends out invalidation ranges
            var joinedByStartTime =
                hourCoalescedRanges.GroupBy(i => i.from)
                                   .Select(g => new { from = g.Key, to = g.Max(a => a.to) });

            // This step takes one or more ranges and merges them by end time
            var joinedByEndTime =
                joinedByStartTime.GroupBy(i => i.to)
                                 .Select(g => new { from = g.Min(a => a.from), to = g.Key })
                                 .OrderBy(i => i.from)
                                 .ToList();

            bool more;

            // RemoveAt shifts later items down, so the for loop can step past a pair. Repeating
            // until a pass joins nothing covers those.
            do
            {
                more = false;

                for (var i = 0; i < joinedByEndTime.Count - 1; i++)
                {
                    var a = joinedByEndTime[i];
                    var b = joinedByEndTime[i + 1];

                    if (b.from <= a.to)
                    {
                        // A and B overlap or touch, so we can join them
                        joinedByEndTime[i] = new { from = a.from, to = b.to > a.to ? b.to : a.to };
                        joinedByEndTime.RemoveAt(i + 1);
                        more = true;
                    }
                }
            } while (more);

            return joinedByEndTime.Select(i => Tuple.Create(i.from, i.to)).ToArray();
        }

        /// <summary>
        /// Keeps Kind, so UTC inputs stay UTC after truncation.
        /// </summary>
        private static DateTime Hour(DateTime value) => new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0, value.Kind);
    }
}
