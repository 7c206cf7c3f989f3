/*
 * Keeps an in-memory, sorted, immutable set of the events in one segment range, and moves through
 * cold, warming and hot states. A hot segment applies each add or delete straight to the set, and
 * a cold one ignores them. While warming, changes are queued so that the set the caller loads and
 * passes to WarmupComplete can be brought up to date before the segment turns hot. The legal order
 * is BeginWarmingUp from cold, then WarmupComplete or CancelWarmup, and CoolDown only from hot;
 * any other order throws. Every state change happens under one lock, and readers get an immutable
 * set they can use without it.
 */
namespace Seq.Storage.Events.Cache
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using Seq.Storage.Structured;

    class Segment
    {
        readonly SegmentRange _range;
        /// <summary>
        /// Null while cold or warming. It is replaced, never mutated, so a set already handed to a
        /// reader stays stable.
        /// </summary>
        ImmutableSortedSet<StructuredEvent> _cache;
        /// <summary>
        /// Both queues exist only while warming: BeginWarmingUp creates them, and CancelWarmup or
        /// WarmupComplete sets them back to null.
        /// </summary>
        List<StructuredEvent> _warmupAddQueue;
        List<StructuredEvent> _warmupDeleteQueue; 
        SegmentState _state;
        readonly object _sync = new object();
        
        public Segment(SegmentRange range, bool isHot)
        {
            _range = range;
            _state = isHot
                ? SegmentState.Hot
                : SegmentState.Cold;
            // A cold segment starts with a null cache, so Count reports 0 and TryGetReadCache
            // fails until warming completes.
            if (isHot)
            {
                _cache = ImmutableSortedSet<StructuredEvent>.Empty;
            }
        }

        public override string ToString()
        {
            return _range.ToString();
        }

        public SegmentRange Range
        {
            get { return _range; }
        }

        public bool IsHot
        {
            get { return _state == SegmentState.Hot; }
        }

        public int Count
        {
            get
            {
                // The field is read once without the lock, so the null check and the Count both
                // apply to the same set.
                var cache = _cache;
                if (cache == null) return 0;

                return cache.Count;
            }
        }

        public bool TryGetReadCache(out ImmutableSortedSet<StructuredEvent> cache)
        {
            lock (_sync)
            {
                // The set is immutable, so the caller can enumerate it after the lock is released
                // even while later adds replace the field.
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
                    case SegmentState.Hot:
                        _cache = _cache.Add(evt);
                        break;
                    case SegmentState.Warming:
                        _warmupAddQueue.Add(evt);
                        break;
                    case SegmentState.Cold:
                        // no-op
                        break;
                    default:
                        throw new InvalidOperationException("Unknown state");
                }
            }
        }

        public void OnDeleted(StructuredEvent evt)
        {
            lock (_sync)
            {
                switch (_state)
                {
                    case SegmentState.Cold:
                        // no-op
                        break;
                    case SegmentState.Warming:
                        _warmupDeleteQueue.Add(evt);
                        // The delete is queued because the set being loaded may already hold the
                        // event. Removing matching queued adds keeps an event that was added and
                        // then deleted during warmup from coming back when WarmupComplete replays
                        // the add queue.
                        _warmupAddQueue.RemoveAll(queued => queued.CompareTo(evt) == 0);
                        break;
                    case SegmentState.Hot:
                        _cache = _cache.Remove(evt);
                        break;
                    default:
                        throw new InvalidOperationException("Unknown state");
                }
            }
        }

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

        public void WarmupComplete(ImmutableSortedSet<StructuredEvent> cache)
        {
            // Checked before taking the lock, so a null argument leaves the segment warming.
            if (cache == null) throw new ArgumentNullException(nameof(cache));

            lock (_sync)
            {
                if (_state != SegmentState.Warming)
                {
                    throw new InvalidOperationException("Segment is not warming, cannot complete warm up");
                }

                // Deletions are applied before additions; OnDeleted has already dropped a queued
                // addition of a deleted event.
                foreach (var d in _warmupDeleteQueue)
                {
                    cache = cache.Remove(d);
                }

                // Adds are replayed after deletes. An event that was deleted and then added again
                // during warmup therefore ends up present.
                foreach (var a in _warmupAddQueue)
                {
                    cache = cache.Add(a);
                }

                _cache = cache;
                _state = SegmentState.Hot;

                _warmupAddQueue = null;
                _warmupDeleteQueue = null;
            }
        }

        public void CoolDown()
        {
            lock (_sync)
            {
                if (_state != SegmentState.Hot)
                {
                    throw new InvalidOperationException("Segment is not hot, cannot cool down");
                }

                // The set is released here, but readers that already got it through
                // TryGetReadCache keep their copy.
                _cache = null;
                _state = SegmentState.Cold;
            }
        }
    }
}
