/*
 * Holds one Segment object for each time range between the first and last known segments. These
 * are read from the extent map at construction, and GetSegment extends them as new ranges are
 * requested. Start runs the memory monitor and a background loop on the worker pool. That loop
 * first warms segments newest-first until memory reaches capacity. Then, about every five seconds,
 * it warms the newest cold segment when memory is underutilized, or cools the oldest hot segment
 * when it is overutilized. The _sync lock guards the dictionary, the bounds and the warm-up flag.
 * Segment loading runs outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Seq.Storage.Events.Extents;
using Seq.Workers;
using Serilog;
using Seq.MemoryEncoding;
using Seq.Storage.Structured;
using Seq.Performance;
using Seq.Storage.Isam;
using SerilogTimings;

namespace Seq.Storage.Events.Cache
{
    sealed class SegmentCache
    {
        readonly ILogger _log = Log.ForContext<SegmentCache>();
        readonly object _sync = new object();
        readonly ExtentMap _extentMap;
        readonly WorkerPool _workerPool;
        readonly MemoryMonitor _memory;
        /// <summary>
        /// Keyed by range. Entries are only added, never removed, so hot or cold state lives inside
        /// each Segment.
        /// </summary>
        readonly Dictionary<SegmentRange, Segment> _segments = new Dictionary<SegmentRange, Segment>();

        /// <summary>
        /// Null until any segment exists; _fromFirst and _toLast are set together in the
        /// constructor or in GetSegment.
        /// </summary>
        SegmentRange? _fromFirst;
        SegmentRange? _toLast;
        bool _warmupComplete;

        public SegmentCache(ExtentMap extentMap, WorkerPool workerPool, MemoryThresholds thresholds)
        {
            if (extentMap == null) throw new ArgumentNullException("extentMap");
            if (workerPool == null) throw new ArgumentNullException("workerPool");

            _extentMap = extentMap;
            _workerPool = workerPool;
            _memory = new MemoryMonitor(workerPool, thresholds);

            // Set up segments for existing extents
            var first = _extentMap.Enumerate(TraversalDirection.Forward).FirstOrDefault();
            if (first != null)
            {
                var last = extentMap.Enumerate(TraversalDirection.Backward).First();

                _fromFirst = first.FirstSegment;
                _toLast = last.LastSegment;

                // Steps through every range from the first extent's first segment to the last
                // extent's last segment, both ends included. Each one starts cold (false).
                for (var r = _fromFirst.Value; r <= _toLast.Value; r = r.Next())
                    _segments.Add(r, new Segment(r, false));
            }
        }

        public void Start()
        {
            _memory.Start();
            _workerPool.Run("Manage segment cache resources", ManageResources, false);
        }

        void ManageResources(CancellationToken cancelRM)
        {
            _log.Debug("Resource management thread started");

            bool hasSegments;
            // Read under the lock because GetSegment can set the bounds at the same time from
            // other threads.
            lock (_sync)
                hasSegments = _fromFirst != null;

            if (hasSegments)
            {
                WarmUpCache(cancelRM);

                if (cancelRM.IsCancellationRequested)
                    return;
            }

            // Set even when there was nothing to warm, so metrics stop reporting warm-up. It is
            // not set if cancellation ends the warm-up early.
            lock (_sync)
                _warmupComplete = true;

            GC.Collect(); // If nothing else, reclaim all Large Object Heap garbage from the load

            _log.Debug("Starting periodic resource check");

            while (!cancelRM.IsCancellationRequested)
            {
                if (_memory.IsUnderutilized)
                {
                    // Backward traversal that skips hot segments lands on the newest cold segment.
                    var segment = Enumerate(TraversalDirection.Backward).SkipWhile(seg => seg.IsHot).FirstOrDefault();
                    if (segment != null)
                    {
                        _log.Information("Memory is underutilized, so warming segment {Segment}", segment);
                        // Each single warm-up gets a fresh StorageEventSharedAssets, so deduplication is not
                        // shared with earlier warm-ups.
                        WarmUpSegment(segment, cancelRM, new StorageEventSharedAssets());
                    }
                }
                else if (_memory.IsOverutilized)
                {
                    // Forward traversal that skips cold segments lands on the oldest hot segment,
                    // so the oldest data is evicted first.
                    var segment = Enumerate(TraversalDirection.Forward).SkipWhile(seg => !seg.IsHot).FirstOrDefault();
                    if (segment != null)
                    {
                        _log.Information("Memory is overutilized, so cooling down segment {Segment}", segment);
                        segment.CoolDown();
                        GC.Collect(); // Reclaim all LOH objects used by the hot segment
                    }
                    else
                    {
                        _log.Verbose("Memory is overutilized, but the cache is completely cold");
                    }
                }

                // Waits about five seconds in one-second steps, so a cancellation is noticed
                // within about a second.
                for (var i = 0; i < 5; ++i)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(1));

                    if (cancelRM.IsCancellationRequested)
                        break;
                }
            }

            _log.Debug("Shutting down");
        }

        /// <summary>
        /// Warms segments newest first until memory reaches capacity. StorageEventSharedAssets deduplicates
        /// across segments and is replaced once it fills up.
        /// </summary>
        void WarmUpCache(CancellationToken cancelRM)
        {
            // The operation is completed only on a normal finish. A cancelled run calls Cancel
            // before it returns.
            using (var op = Operation.Begin("Initial memory cache warm-up"))
            {
                _log.Information("Cache warm-up is required");

                var shared = new StorageEventSharedAssets();
                var countWarmedUp = 0;
                // Newest first, so the most recent data is cached when memory runs out part-way.
                foreach (var segment in Enumerate(TraversalDirection.Backward))
                {
                    if (cancelRM.IsCancellationRequested)
                    {
                        op.Cancel();
                        return;
                    }
                    if (_memory.IsAtCapacity)
                        break;
                    // Segments created hot by GetSegment since startup need no warm-up.
                    if (segment.IsHot)
                        continue;
                    if (shared.IsAtCapacity)
                    {
                        _log.Information("Deduplication buffer renewed on reaching {@Shared}", shared);
                        shared = new StorageEventSharedAssets();
                    }

                    WarmUpSegment(segment, cancelRM, shared);

                    ++countWarmedUp;
                }
                op.Complete();

                _log.Information("{WarmSegments} segments warmed up (deduplication buffer: {@Shared})", countWarmedUp, shared);
            }
        }

        /// <summary>
        /// Every exit marks the segment, whether by cancellation, memory pressure or an exception.
        /// Each marks it with CancelWarmup, and a normal finish marks it with WarmupComplete. A
        /// partly filled buffer is discarded rather than installed.
        /// </summary>
        void WarmUpSegment(Segment seg, CancellationToken cancelRM, StorageEventSharedAssets shared)
        {
            _log.Debug("Warming up segment {Segment}", seg);

            seg.BeginWarmingUp();

            // A sorted set builder orders the loaded events by the StructuredEvent comparer. Add
            // ignores an event that compares equal to one already held.
            var buffer = ImmutableSortedSet<Structured.StructuredEvent>.Empty.ToBuilder();

            try
            {
                var extent = _extentMap.GetExtent(seg.Range);
                // An extent with no storage ends in WarmupComplete with an empty set.
                if (extent.HasStorage)
                {
                    using (var session = BeginSessionWithRetry(extent, 3, cancelRM))
                    using (var store = new EventStoreExtent(session))
                    {
                        var storageRange = new StorageRange
                        {
                            RangeStartUtc = seg.Range.StartUtc,
                            RangeEndUtc = seg.Range.EndUtc
                        };
                        foreach (var evt in store.Get(storageRange))
                        {
                            if (cancelRM.IsCancellationRequested)
                            {
                                _log.Debug("Shutting down during warmup");
                                seg.CancelWarmup();
                                return;
                            }
                            // Checked for each event, so a single large segment can be abandoned
                            // part-way through.
                            if (_memory.IsAtCapacity)
                            {
                                _log.Information("Cancelling warm-up to avoid swapping");
                                seg.CancelWarmup();
                                return;
                            }

                            var props = Serializer.Deserialize(evt.Document, shared);
                            buffer.Add(new Structured.StructuredEvent(evt.MakeKey(), evt.Hash, props));
                        }
                    }
                }
            }
            catch
            {
                seg.CancelWarmup();
                throw;
            }

            _log.Debug("Segment {Segment} warmed up with {SegmentSize} events", seg, buffer.Count);
            seg.WarmupComplete(buffer.ToImmutable());
        }

        /// <summary>
        /// Retries without delay by recursion. With attempts = 3 it tries up to three times and
        /// rethrows the last failure. It also stops retrying once cancellation is requested.
        /// </summary>
        SeqDBSession BeginSessionWithRetry(Extent extent, int attempts, CancellationToken cancelRM)
        {
            try
            {
                return extent.BeginSession("cache warmup");
            }
            catch (Exception ex)
            {
                if (attempts > 1 && !cancelRM.IsCancellationRequested)
                {
                    _log.Warning(ex, "Opening extent {Extent} for warm-up failed; retrying...", extent);
                    return BeginSessionWithRetry(extent, attempts - 1, cancelRM);
                }

                throw;
            }
        }

        /// <summary>
        /// Yields segments lazily, one range at a time. Requested bounds are clamped to the known
        /// first and last ranges under the lock. Segments are fetched through GetSegment after the
        /// lock is released. Ranges inside the bounds that have no entry are created at that point.
        /// </summary>
        public IEnumerable<Segment> Enumerate(TraversalDirection direction, DateTime? fromUtc = null, DateTime? toUtc = null)
        {
            SegmentRange? from = null, to = null;
            if (fromUtc.HasValue)
                from = SegmentRange.InclusiveOf(fromUtc.Value);
            if (toUtc.HasValue)
                to = SegmentRange.InclusiveOfEnd(toUtc.Value);

            lock (_sync)
            {
                from = from ?? _fromFirst;
                to = to ?? _toLast;

                // An empty cache yields nothing, even when explicit bounds are given.
                if (_fromFirst == null)
                    yield break;

                if (from < _fromFirst)
                    from = _fromFirst;

                if (to > _toLast)
                    to = _toLast;
            }

            // Both values are non-null here because _fromFirst was non-null. A reversed or
            // out-of-range window yields nothing.
            if (from > to)
                yield break;

            switch (direction)
            {
                case TraversalDirection.Forward:
                    for (var segdt = from.Value; segdt <= to; segdt = segdt.Next())
                        yield return GetSegment(segdt);
                    break;
                case TraversalDirection.Backward:
                    for (var segdt = to.Value; segdt >= from; segdt = segdt.Previous())
                        yield return GetSegment(segdt);
                    break;
            }
        }

        public Segment GetSegment(DateTime utcTimestamp)
        {
            return GetSegment(SegmentRange.InclusiveOf(utcTimestamp));
        }

        /// <summary>
        /// Returns the existing segment for the range. Otherwise it creates a hot one, registers it
        /// and widens the first or last bound to include it.
        /// </summary>
        public Segment GetSegment(SegmentRange segdt)
        {
            lock (_sync)
            {
                Segment seg;
                if (_segments.TryGetValue(segdt, out seg))
                    return seg;

                var result = new Segment(segdt,true);
                _segments.Add(segdt, result);

                // A new range is either before, after or inside the current bounds. Only the first
                // two cases move a bound.
                if (_fromFirst == null)
                    _fromFirst = _toLast = segdt;
                else if (_fromFirst > segdt)
                    _fromFirst = segdt;
                else if (_toLast < segdt)
                    _toLast = segdt;

                return result;
            }
        }

        /// <summary>
        /// Takes a snapshot under the lock. Future segments that hold no events are left out, so
        /// they don't count as days recorded.
        /// </summary>
        public CacheMetrics GetMetrics(DateTime utcNow)
        {
            lock (_sync)
            {
                var segs = _segments.Where(s => s.Key.StartUtc < utcNow || s.Value.Count != 0).Select(s => s.Value).ToArray();

                return new CacheMetrics
                {
                    DaysRecorded = segs.Length / 8.0, // Each segment is 3 hours; 8 segments per day

                    IsWarmingUp = !_warmupComplete,
                    DaysCached = segs.Count(s => s.IsHot) / 8.0,

                    FirstSegmentDateUtc = _fromFirst?.StartUtc,
                    LastSegmentDateUtc = _toLast?.StartUtc,
                    EventsCached = segs.Sum(s => s.Count)
                };
            }
        }
    }
}
