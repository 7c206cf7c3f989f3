/*
 * Keeps an in-memory cache of events for one time range and moves it through three states: Cold
 * (no cache, changes ignored), Warming (changes queued while the caller loads a set) and Hot
 * (changes applied straight to the cache). A segment must be cold before BeginWarmingUp, which is
 * ended by WarmupComplete or CancelWarmup; CoolDown is only allowed from Hot. Every state change
 * happens under _sync, and readers receive the current immutable set, which stays valid after the
 * lock is released even when later changes replace it.
 */
using System;
using System.Linq;
using System.Threading;

using System.Collections.Generic;
using System.Collections.Immutable;

using Flare.Cache;
using Flare.Time;
namespace Flare.Events.Cache
{

    internal class Segment
    {
        private readonly SegmentRange _range;
        /// <summary>
        /// Null whenever the state is Cold or Warming; each change swaps in a new set instead of
        /// mutating the old one.
        /// </summary>
        private ImmutableSortedSet<StructuredEvent> _cache;
        /// <summary>
        /// Events added while warming, replayed last by WarmupComplete; entries are removed again
        /// when a later delete or truncation covers them.
        /// </summary>
        private List<StructuredEvent> _warmupAddQueue;
        private List<StructuredEvent> _warmupDeleteQueue;
        /// <summary>
        /// Truncations seen while warming, applied to the loaded set after the queued deletes.
        /// </summary>
        private List<DateTimeRangeBounds> _warmupTruncateBounds;
        private SegmentState _state;

        public Segment(SegmentRange range, bool isHot)
        {
            if (range == SegmentRange.Empty) // empty segment doesn't make sense
            {
                throw new ArgumentOutOfRangeException(nameof(range));
            }
            _range = range;
            _state = isHot ? SegmentState.Hot : SegmentState.Cold;
            if (isHot) _cache = ImmutableSortedSet<StructuredEvent>.Empty;
        }

        public override string ToString() => _range.ToString();

        public SegmentRange Range => _range;

        public bool IsHot
        {
            get
            {
                lock (_sync)
                {
                    return _state == SegmentState.Hot;
                }
            }
        }

        /// <summary>
        /// Goes through TryGetReadCache, so a segment that is not hot reports 0.
        /// </summary>
        public int HotCount => TryGetReadCache(out var cache) ? cache.Count : 0;

        /// <summary>
        /// Reads _cache without taking _sync.
        /// </summary>
        public int HotCountUnreliable => _cache?.Count ?? 0;

        /// <summary>
        /// Returns false with cache null unless the segment is hot.
        /// </summary>
        public bool TryGetReadCache(out ImmutableSortedSet<StructuredEvent> cache)
        {
            lock (_sync)
            {
                cache = _cache;
                return _cache != null;
            }
        }

        public void OnAdded(StructuredEvent evt)
        {
            lock (_sync)
            {
                switch (_state)
                {
                    case SegmentState.Hot: _cache = _cache.Add(evt); break;
                    // Cold segments keep no data, so the event is not recorded here.
                    case SegmentState.Cold: break;
                    case SegmentState.Warming: _warmupAddQueue.Add(evt); break;
                    default: throw new InvalidOperationException("Unknown segment state.");
                }
            }
        }

        public void OnTruncated(DateTimeRangeBounds bounds)
        {
            lock (_sync)
            {
                switch (_state)
                {
                    case SegmentState.Cold: return;
                    case SegmentState.Warming:
                        _warmupTruncateBounds.Add(bounds);
                        // Queued adds inside the truncated range are dropped too, because adds are
                        // replayed after truncations and would otherwise survive them.
                        _warmupAddQueue = _warmupAddQueue.Where(evt => !bounds.Includes(evt.UtcTimestamp)).ToList();
                        return;
                    case SegmentState.Hot: _cache = RemoveCacheRange(_cache, bounds); return;
                    default: throw new InvalidOperationException("Unknown segment state.");
                }
            }
        }

        public void OnDeleted(StructuredEvent evt)
        {
            lock (_sync)
            {
                switch (_state)
                {
                    case SegmentState.Cold: return;
                    case SegmentState.Warming:
                        _warmupDeleteQueue.Add(evt);
                        // Adds are replayed after deletes in WarmupComplete, so a queued add of
                        // this event is dropped now, or it would reappear.
                        _warmupAddQueue.RemoveAll(queued => queued.CompareTo(evt) == 0);
                        return;
                    case SegmentState.Hot: _cache = _cache.Remove(evt); return;
                    default: throw new InvalidOperationException("Unknown segment state.");
                }
            }
        }

        /// <summary>
        /// Fresh queues are created for each warmup, so nothing carries over from a cancelled one.
        /// </summary>
        public void BeginWarmingUp()
        {
            lock (_sync)
            {
                if (_state != SegmentState.Cold)
                {
                    throw new InvalidOperationException("Segment is not cold, cannot begin warming up");
                }
                _state = SegmentState.Warming;
                _warmupAddQueue = new List<StructuredEvent>();
                _warmupDeleteQueue = new List<StructuredEvent>();
                _warmupTruncateBounds = new List<DateTimeRangeBounds>();
            }
        }

        public void CancelWarmup()
        {
            lock (_sync)
            {
                if (_state != SegmentState.Warming)
                {
                    throw new InvalidOperationException("Segment is not warming, cannot cancel warm up");
                }
                _state = SegmentState.Cold;
                _warmupAddQueue = null;
                _warmupDeleteQueue = null;
            }
        }

        /// <summary>
        /// Applies queued deletes, then queued truncations, then queued adds to the set loaded by
        /// the caller, publishes it and turns hot. Adds go last because their queue was already
        /// filtered of deleted and truncated events. Example: e is added during warmup and then
        /// deleted, so the add leaves the queue and the delete removes e from the loaded set,
        /// leaving e absent.
        /// </summary>
        public void WarmupComplete(ImmutableSortedSet<StructuredEvent> cache)
        {
            // Checked before locking so a null set can never become the hot cache.
            if (cache == null)
            {
                throw new ArgumentNullException(nameof(cache));
            }
            lock (_sync)
            {
                if (_state != SegmentState.Warming)
                {
                    throw new InvalidOperationException("Segment is not warming, cannot complete warm up");
                }
                foreach (var evt in _warmupDeleteQueue)
                {
                    cache = cache.Remove(evt);
                }
                foreach(var truncateBounds in _warmupTruncateBounds)
                {
                    cache = RemoveCacheRange(cache, truncateBounds);
                }
                foreach (var evt in _warmupAddQueue)
                {
                    cache = cache.Add(evt);
                }
                _cache = cache;
                _state = SegmentState.Hot;
                _warmupAddQueue = null;
                _warmupDeleteQueue = null;
            }
        }

        /// <summary>
        /// Enumerates the original immutable set while removing through a builder, so removals
        /// don't disturb the enumeration; events whose UtcTimestamp falls inside bounds are
        /// dropped.
        /// </summary>
        static ImmutableSortedSet<StructuredEvent> RemoveCacheRange(ImmutableSortedSet<StructuredEvent> cache, DateTimeRangeBounds bounds)
        {
            var builder = cache.ToBuilder();
            foreach(StructuredEvent evt in cache)
            {
                if (bounds.Includes(evt.UtcTimestamp))
                {
                    builder.Remove(evt);
                }
            }
            return builder.ToImmutable();
        }

        public void CoolDown()
        {
            lock (_sync)
            {
                if (_state != SegmentState.Hot)
                {
                    throw new InvalidOperationException("Segment is not hot, cannot cool down");
                }
                // Readers holding a set from TryGetReadCache keep using the set they already have.
                _cache = null;
                _state = SegmentState.Cold;
            }
        }
        /// <summary>
        /// Returns at once unless the segment is warming; while it is, polls once per second until
        /// it turns hot (true), leaves warming without a cache (false), the token is cancelled
        /// (OperationCanceledException) or the timeout runs out (false).
        /// </summary>
        public bool WaitForReadCache(TimeSpan timeout, CancellationToken cancel, out ImmutableSortedSet<StructuredEvent> cache)
        {
            lock (_sync)
            {
                cache = _cache;
                if (_cache != null || _state != SegmentState.Warming)
                {
                    return _cache != null;
                }
            }
            // Time is counted in whole sleep intervals, so the wait can overshoot: a 2.5 s timeout
            // sleeps at elapsed 0, 1 and 2 and gives up after 3 s, and a zero timeout returns
            // false without sleeping.
            var elapsed = TimeSpan.Zero;
            const int timeoutGranularitySec = 1;
            var sleepInterval = TimeSpan.FromSeconds(timeoutGranularitySec);
            while (elapsed < timeout)
            {
                Thread.Sleep(sleepInterval);
                elapsed += sleepInterval;
                // Cancellation is checked only after each sleep, so it can take effect up to one
                // interval late.
                cancel.ThrowIfCancellationRequested();
                lock (_sync)
                {
                    cache = _cache;
                    if (_cache != null || _state != SegmentState.Warming)
                    {
                        return _cache != null;
                    }
                }
            }
            cache = null;
            return false;
        }

        /// <summary>
        /// Every member that reads or changes the state takes this lock, except HotCountUnreliable.
        /// </summary>
        private readonly object _sync = new object();
    }
}
