/*
 * Keeps events in memory as per-hour segments covering the span of stored extents, and moves each
 * segment between hot and cold depending on memory pressure. The constructor creates a segment for
 * every hour from the first extent's start to the last extent's end. Start launches a background
 * loop that first loads segments newest to oldest until memory is full or cancellation is
 * requested, and only then marks warm-up complete. After that it checks roughly every five
 * seconds: it warms the most recent cold segment when memory is underutilized and cools the oldest
 * hot segments when memory is overutilized. _sync guards the segment dictionary and the
 * stored-range bounds, which GetSegment can widen at any time.
 */
using System;
using System.Collections.Generic;
using Flare.Diagnostics.Memory;
using Flare.Storage.Extents;
using Flare.Time;
using Flare.Workers;
using SerilogTimings;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Flare.Events.MemoryEncoding;
using Serilog;
using Flare.Events.Filters.Expressions;
using Flare.Storage;

namespace Flare.Events.Cache
{
    enum SegmentState
    {
        None,
        Warming,
        Hot,
        Cold
    }

    internal sealed class SegmentCache
    {
        /// <summary>
        /// How long periodic warming pauses after a segment warm-up is cancelled for memory or
        /// throws.
        /// </summary>
        static readonly TimeSpan CancelledWarmupSuspendDuration = TimeSpan.FromHours(1);

        readonly ILogger _log = Log.ForContext<SegmentCache>();
        readonly ExtentMap _extentMap;
        readonly WorkerPool _workerPool;
        readonly IClock _clock;
        readonly MemoryMonitor _memory;
        readonly object _sync = new object();
        /// <summary>
        /// Keyed by hourly range; it is read and written only under _sync.
        /// </summary>
        readonly Dictionary<SegmentRange, Segment> _segments = new();
        
        /// <summary>
        /// Bounds of the known data span; both stay null when there are no extents and no segments
        /// have been requested, and they are set together.
        /// </summary>
        SegmentRange? _fromFirst;
        SegmentRange? _toLast;

        // Unlike a traditional binary cache, never serve reads until a thorough warm-up operation has taken place

        volatile bool _warmupComplete;
        
        public SegmentCache(ExtentMap extentMap,
                            WorkerPool workerPool,
                            MemoryThresholds thresholds,
                            IClock clock)
        {    
            _extentMap = extentMap ?? throw new ArgumentNullException(nameof(extentMap));
            _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _memory = new MemoryMonitor(workerPool, thresholds);
            
            // With no extents the bounds stay null, so Enumerate yields nothing and the resource
            // loop skips the initial warm-up.
            StorageExtent? first = _extentMap.Enumerate(TraversalDirection.Forward).FirstOrDefault();
            
            if (first is null)
                return;

            // A forward first extent exists, so a backward one does too, and First cannot throw
            // here.
            StorageExtent last = extentMap.Enumerate(TraversalDirection.Backward).First();

            _fromFirst = SegmentRange.InclusiveOf(first.Range.StartUtc);
            _toLast = SegmentRange.EndingAt(last.Range.EndUtc);

            // For gap-free warmup phases and adjacent data checking, build a segment for every hour in-bound across all stored extents

            for (SegmentRange adjacent = _fromFirst.Value;
                 adjacent <= _toLast;
                 adjacent = adjacent.Next())
            {
                _segments.Add(adjacent, new Segment(adjacent, false));

            }
        }

        public bool IsWarmingUp => !_warmupComplete;

        public void Start()
        {
            _memory.Start();
            _workerPool.Run(@"Manage event cache resources", ManageResources, false);

        }

        void ManageResources(CancellationToken cancelRM)
        {
            _log.Debug("Resource management thread started");

            // A thorough warm-up may take some time; if bad news like a corrupt index is encountered the
            // process goes on to regularly managing cache resources
            // Cancellation means shutting down

            bool hasData;
            // _fromFirst can be set by GetSegment on another thread, so it is read under the lock.
            lock (_sync)
            {
                hasData = _fromFirst.HasValue;
            }

            if (hasData)
            {
                WarmUpCache(cancelRM);
                // Returning here leaves _warmupComplete false, so IsWarmingUp keeps reporting true
                // during shutdown.
                if (cancelRM.IsCancellationRequested)
                    return;
            }

            // Also reached after a failed warm-up, because WarmUpCache logs its exceptions instead
            // of rethrowing them.
            _warmupComplete = true;   
            GC.Collect();   // Now that the cache is warmed, release memory left over from the warm-up

            _log.Debug($@"Starting periodic resource check");

            // Starting at the current time lets the first underutilized check warm a segment as
            // soon as the clock has moved past it.
            DateTime suspendedUntilUtc = _clock.UtcNow;
            int overutilizedCycles = 0;

            while (true)
            {
                if (cancelRM.IsCancellationRequested)
                {
                    // Stop resource management immediately on cancellation request
                    _log.Debug($@"Shutting down");
                    return;
                }

                bool memoryFreedUp = false;

                if (_memory.IsUnderutilized)
                {
                    // There is room to warm the cache. Find the most-recent cold segment, and warm it up

                    Segment? segment = Enumerate(TraversalDirection.Backward)
                                      .SkipWhile(seg => seg.IsHot).FirstOrDefault();

                    if (segment is not null && suspendedUntilUtc < _clock.UtcNow)
                    {
                        _log.Information("Memory is underutilized, so warming segment {Segment}", segment);
                        try
                        {
                            // Each periodic warm-up gets a new SharedAssets, so deduplication
                            // state is not kept between cycles.
                            if (!WarmUpSegment(segment, cancelRM, new SharedAssets()))
                            {
                                // Warmup was cancelled to avoid swapping; wait a while to revisit
                                suspendedUntilUtc = _clock.UtcNow + CancelledWarmupSuspendDuration;
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "Segment warmup failed; the system will continue managing cache resources, however " +
                                      "this problem indicates critical storage issues and should be investigated");

                            // A failure triggers the same one-hour pause as a cancellation, so a
                            // broken extent is not retried every five seconds.
                            suspendedUntilUtc = _clock.UtcNow + CancelledWarmupSuspendDuration;
                        }
                    }
                }
                else if (_memory.IsOverutilized)
                {
                    overutilizedCycles++;

                    // There is more memory allocated than expected; drop a bit more aggressively on each subsequent consecutive check while overutilized
                    // (Maximum Overutilized Consecutive Drop Qty Per Group: 25,000 * 2^10 = 25.6mln)

                    int qty = 0;
                    // The count is incremented before this line, so the first overutilized cycle
                    // drops at least 50,000 events, the second 100,000, and from the tenth cycle
                    // on the amount is capped at 25,000 × 1024 = 25,600,000.
                    int minToDrop = 25000 * (int)Math.Pow(2, Math.Min(overutilizedCycles, 10));
                    Segment[] toDrop = Enumerate(TraversalDirection.Forward)
                                      .Where(seg => seg.IsHot && seg.HotCount > 0)
                                      .TakeWhile(seg =>
                                      {
                                          // The total before this segment decides whether it is
                                          // taken, so the segment that crosses the target is
                                          // included. With a target of 50,000 and oldest segments
                                          // of 30,000 each, two segments (60,000 events) are
                                          // cooled.
                                          int q = qty;
                                          qty += seg.HotCount;

                                          return q < minToDrop;
                                      })
                                      .ToArray();

                    if (toDrop.Length > 0)
                    {
                        memoryFreedUp = true;

                        foreach (Segment seg in toDrop)
                        {
                            if (cancelRM.IsCancellationRequested)
                                break;

                            _log.Information("Memory is overutilized, so cooling down segment {Segment} ({HotCount} events)", seg, seg.HotCount);
                            seg.CoolDown();
                        }

                        // Following a cool down, release unused memory immediately
                        if (!cancelRM.IsCancellationRequested)
                            GC.Collect();
                    }
                    else
                    {
                        _log.Debug($@"Memory is overutilized, but the cache is completely cold");
                    }
                }
                
                // The multiplier keeps growing only across consecutive cycles that actually cooled
                // something; any other cycle starts it again from the first step.
                if (!memoryFreedUp)
                    overutilizedCycles = 0; // Nothing was cooled down; reset count

                // Five one-second sleeps give a five-second cycle and check for cancellation after
                // each second.
                for (int i = 0; i < 5; i++)
                {
                    // Operate on a five second cycle with one-second yields for fast shutdowns
                    Thread.Sleep(TimeSpan.FromSeconds(1));
                    if (cancelRM.IsCancellationRequested)
                        break;
                }
            }
        }

        void WarmUpCache(CancellationToken cancelRM)
        {
            try
            {
                using Operation perf = Operation.Begin("Initial memory cache warm-up");

                _log.Information($@"Cache warm-up is required");

                // One SharedAssets is used for every segment in this pass so that deduplication
                // works across segments; it is reset when it fills.
                SharedAssets shared = new();
                int warmed = 0;

                foreach (Segment segment in Enumerate(TraversalDirection.Backward))
                {
                    if (cancelRM.IsCancellationRequested)
                    {
                        perf.Cancel();
                        return;
                    }

                    // Full memory ends the whole pass, and the remaining older segments stay cold.
                    if (_memory.IsAtCapacity)
                        break; // Memory is full

                    if (shared.IsAtCapacity)
                    {
                        // Restart deduplication buffers when they become full, rather than stop trying to deduplicate

                        _log.Information("Deduplication buffer renewed on reaching {@Shared}", shared);
                        shared.ResetSingleThreaded();
                    }

                    if (!segment.IsHot)
                    {
                        // A false result means cancellation or full memory, and both end the pass.
                        if (!WarmUpSegment(segment, cancelRM, shared))
                            break; // Requested cancellation parameter or, memory reached during actual segment warmup

                        warmed++;
                    }
                }

                perf.Complete();

                _log.Information("{WarmSegments} segments warmed up ({@Shared})", warmed, shared);

            }
            catch (Exception ex)
            {
                // Swallowed so that ManageResources still marks warm-up complete and goes on to
                // periodic management.
                _log.Error(ex, "Cache warmup failed; the system will continue managing cache resources, however " +
                          "this problem indicates critical storage issues and should be investigated");
            }
        }

        bool WarmUpSegment(Segment seg, 
                           CancellationToken cancelRM,
                           SharedAssets shared)
        {
            // Give a best-effort to hydrate present segments if possible
            // However, warmup activity depends entirely on memory pressure
            // The event loading loop exits when the memory limit has been reached

            _log.Debug("Warming up segment {Segment}", seg);

            // Every failure path below calls CancelWarmup, so the segment is not left in the
            // warming state.
            seg.BeginWarmingUp();

            // A sorted set orders the events, and any event that compares equal to one already
            // added is ignored.
            ImmutableSortedSet<StructuredEvent>.Builder cacheContents = ImmutableSortedSet<StructuredEvent>.Empty.ToBuilder();
            StorageExtent extent = _extentMap.GetExtent(seg.Range);
            EventStoreRange read = new()
            {
                Bounds = seg.Range.ToDateTimeRange().ToBounds()
            };

            // Opening extents can fail
            // Start tolerant, but soon rethrow the exception

            IEnumerable<StructuredEvent>? stream = null;

            // Up to three attempts: failures on attempts 3 and 2 log and retry, and a failure on
            // attempt 1, or during cancellation, cancels the warm-up and rethrows.
            for (int retry = 3; retry > 0 && stream is null; retry--)
            {
                try
                {
                    stream = extent.Get(read, null, cancelRM, shared);
                }
                catch (Exception ex)
                {
                    if (retry > 1 && !cancelRM.IsCancellationRequested)
                    {
                        _log.Warning(ex, "Opening extent {Extent} for segment warm-up failed; retrying...", extent);
                        continue;
                    }

                    seg.CancelWarmup();
                    throw;
                }
            }
            
            try
            {
                // The loop above ends only with stream set or by throwing, so stream is not null
                // here.
                foreach (StructuredEvent evt in stream!)
                {
                    if (cancelRM.IsCancellationRequested)
                    {
                        _log.Debug("Shutting down during segment warmup");
                        seg.CancelWarmup();
                        return false;
                    }

                    // Memory is checked for each event, so a large segment can be abandoned
                    // partway through and its partial contents discarded.
                    if (_memory.IsAtCapacity)
                    {
                        _log.Information("Cancelling segment warm-up to avoid swapping");
                        seg.CancelWarmup();
                        GC.Collect();
                        return false;
                    }

                    cacheContents.Add(evt);
                }
            }
            catch
            {
                // Errors raised while enumerating the stream also cancel the warm-up before being
                // rethrown.
                seg.CancelWarmup();
                throw;
            }

            _log.Debug("Segment {Segment} warmed up with {SegmentSize} events", seg, cacheContents.Count);
            // The segment is given its contents only after the whole stream has been read.
            seg.WarmupComplete(cacheContents.ToImmutable());

            return true;
        }
        
        /// <summary>
        /// A lazy iterator: the lock is held only while the requested range is clamped to the
        /// stored bounds, and each segment is then looked up, or created, by GetSegment. A default
        /// range covers the whole stored span.
        /// </summary>
        public IEnumerable<Segment> Enumerate(TraversalDirection direction, DateTimeRangeBounds range = default)
        {
            SegmentRange? from = null;
            SegmentRange? to = null;

            if (range.Start is not null)
                from = SegmentRange.InclusiveOf(range.Start.Value);

            if (range.End is not null)
                to = SegmentRange.InclusiveOfEnd(range.End.Value);
            
            lock (_sync)
            {
                if (_fromFirst is null || _toLast is null)
                    yield break; // No data

                from = from is not null ? from : _fromFirst;
                to = to is not null ? to : _toLast;

                // Confine to the stored range
                if (from < _fromFirst)
                    from = _fromFirst;

                if (to > _toLast)
                    to = _toLast;
            }
            
            // When the requested range lies entirely outside the stored span, clamping leaves from
            // after to, and nothing is yielded.
            if (from > to)
                yield break;
            
            if (direction is TraversalDirection.Forward)
            {
                for (SegmentRange segdt = from.Value;
                     segdt <= to;
                     segdt = segdt.Next())
                {
                    yield return GetSegment(segdt);
                }
            }
            else
            {
                for(SegmentRange segdt = to.Value; 
                    segdt >= from;
                    segdt = segdt.Previous())
                {
                    yield return GetSegment(segdt);
                }
            }
        }

        public Segment GetSegment(DateTime utcTimestamp) => GetSegment(SegmentRange.InclusiveOf(utcTimestamp));
        
        /// <summary>
        /// A missing hour is created on demand and widens the stored bounds, so later Enumerate
        /// calls reach it; hours between the old bound and the new one are created the same way as
        /// they are enumerated.
        /// </summary>
        public Segment GetSegment(SegmentRange segdt)
        {
            lock (_sync)
            {
                if (_segments.TryGetValue(segdt, out Segment existing))
                    return existing;

                Segment cold = new(segdt, true);
                _segments.Add(segdt, cold);

                if (!_fromFirst.HasValue)
                {
                    // The domain of available data expands when a segment is first used
                    _fromFirst = _toLast = segdt;
                }
                else if (_fromFirst.Value > segdt)
                {
                    _fromFirst = segdt;
                }
                else if (_toLast.Value < segdt)
                {
                    _toLast = segdt;
                }

                return cold;
            }
        }

        /// <summary>
        /// Only segments that start before utcNow or still hold events are counted. DaysCached
        /// assumes hourly segments: 48 hot segments give 2.0.
        /// </summary>
        public void GetMetrics(EventStoreMetrics metrics, DateTime utcNow)
        {
            lock (_sync)
            {
                // Avoid copying all cached, future-focused segments to calculate an aggregate metric
                Segment[] snapshot = _segments.Where(s => s.Key.StartUtc < utcNow || s.Value.HotCountUnreliable != 0)
                                              .Select(s => s.Value).ToArray();
                metrics.DaysCached = snapshot.Count(s => s.IsHot)/24.0;
                metrics.EventsCached = snapshot.Sum(s => s.HotCountUnreliable);
                metrics.IsWarmingUp = !_warmupComplete;
            }
        }
    }
}
