/*
 * Manages the per-segment event caches of the storage engine and decides, from memory pressure,
 * which segments are held in RAM. Enable registers cold segments spanning the stored events, then
 * starts a background worker. The worker first warms segments newest to oldest, then loops every
 * few seconds: it warms the newest cold segment when memory is underutilized and cools the oldest
 * hot ones when it is overutilized. Segments are looked up or created through GetSegment and
 * walked through Enumerate, both guarded by one lock that also covers the first and last segment
 * bounds. Without memory thresholds the cache runs read-through: no monitor or worker starts, and
 * new segments stay cold.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Flare.Diagnostics.Memory;
using Flare.Diagnostics.Reporting;
using Flare.Events;
using Flare.MemoryEncoding;
using Flare.Platform;
using Flare.Storage;
using Flare.Time;
using Flare.Workers;
using Serilog;
using SerilogTimings;

namespace Flare.Cache;

internal sealed class SegmentCache
{
    /// <summary>
    /// After a segment warm-up fails or is cancelled, the loop waits this long before warming on
    /// underutilization again.
    /// </summary>
    private static readonly TimeSpan CancelledWarmupSuspendDuration = TimeSpan.FromHours(1.0);

    private readonly ILogger _log = Log.ForContext<SegmentCache>();
    private readonly StorageEngine _engine;
    private readonly WorkerPool _workerPool;
    private readonly IClock _clock;
    private readonly MemoryMonitor? _memory;
    private readonly object _sync = new();
    /// <summary>
    /// True when thresholds are disabled; then _memory stays null and ManageResources is never
    /// started.
    /// </summary>
    private readonly bool _readThrough;
    private readonly Dictionary<SegmentRange, Segment> _segments = new();

    private bool _enabled;
    /// <summary>
    /// Lowest and highest known segment ranges, both null until a segment exists. Enumerate clamps
    /// to them and GetSegment widens them.
    /// </summary>
    private SegmentRange? _fromFirst;
    private SegmentRange? _toLast;
    /// <summary>
    /// Volatile because the worker writes it while other threads read it without the lock.
    /// </summary>
    private volatile bool _warmupComplete;

    public SegmentCache(
        StorageEngine engine,
        WorkerPool workerPool,
        MemoryThresholds thresholds,
        IClock clock,
        IPlatformMemory memory)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));

        if (thresholds.IsEnabled)
        {
            _memory = new MemoryMonitor(memory, workerPool, thresholds);
        }
        else
        {
            _readThrough = true;
        }
    }

    public bool IsWarmingUp => !_warmupComplete;

    public void Enable()
    {
        lock (_sync)
        {
            if (_enabled)
            {
                Log.Warning("Cache is already enabled; ignoring request to enable");
                return;
            }

            _enabled = true;

            if (_readThrough)
            {
                Log.Warning("Cache read-through mode is enabled");
            }

            // The first event of a forward traversal and of a backward one give the oldest and
            // newest timestamps. An empty store leaves the bounds null and creates no segments.
            var firstEventInLog = _engine.Get(new() {Direction = TraversalDirection.Forward}, null, default, null).FirstOrDefault();

            if (firstEventInLog != null)
            {
                var lastEventInLog = _engine.Get(new() {Direction = TraversalDirection.Backward}, null, default, null).First();
                _fromFirst = SegmentRange.InclusiveOf(firstEventInLog.UtcTimestamp);
                _toLast = SegmentRange.InclusiveOf(lastEventInLog.UtcTimestamp);

                // Every range between the bounds gets a cold segment, including empty ones.
                // Otherwise GetSegment would create a hot, empty segment for a range that has
                // stored events.
                for (var day = _fromFirst.Value; day <= _toLast.Value; day = day.Next())
                {
                    _segments.Add(day, new(day, false));
                }
            }
        }

        // Read-through mode marks warm-up done at once and starts neither the memory monitor nor
        // the worker.
        if (_readThrough)
        {
            Log.Information("In cache read-through mode, skipping warm-up");
            _warmupComplete = true;
            return;
        }

        _memory!.Start();

        _workerPool.Run(
            "Manage event cache resources",
            ManageResources);
    }

    private void ManageResources(CancellationToken cancelRM)
    {
        _log.Debug("Resource management thread started");

        var needsAtLeastSomeWarmup = false;
        // Warm-up runs only if Enable found stored events. Cancellation during it returns before
        // _warmupComplete is set.
        lock (_sync) needsAtLeastSomeWarmup = _fromFirst != null;

        if (needsAtLeastSomeWarmup)
        {
            WarmUpCache(cancelRM);
            if (cancelRM.IsCancellationRequested)
                return;
        }

        _warmupComplete = true;
        GC.Collect();

        _log.Debug("Starting periodic resource check");

        var suspendCheck = _clock.UtcNow;
        var consecutiveOverutilizationDays = 0;
        var daysToDrop = 0;

        while (!cancelRM.IsCancellationRequested)
        {
            var isSomethingHappening = false;

            if (_memory!.IsUnderutilized)
            {
                // Walks newest to oldest and skips the leading hot segments, so the newest segment
                // that is not hot is picked.
                var newestColdSegment = Enumerate(TraversalDirection.Backward)
                    .SkipWhile(seg => seg.IsHot)
                    .FirstOrDefault();

                if (newestColdSegment != null && suspendCheck < _clock.UtcNow)
                {
                    _log.Information(
                        "Memory is underutilized, so warming segment {Segment}", newestColdSegment);

                    try
                    {
                        // Each attempt gets a fresh SharedAssets. A false result (cancelled, or
                        // memory at capacity) or an exception pauses these warm-ups for
                        // CancelledWarmupSuspendDuration.
                        if (!WarmUpSegment(newestColdSegment, cancelRM, new()))
                            suspendCheck = _clock.UtcNow + CancelledWarmupSuspendDuration;
                    }
                    catch (Exception e)
                    {
                        _log.Error(e,
                            "Segment warmup failed; the system will continue managing cache resources, however " +
                            "this problem indicates critical storage issues and should be investigated");

                        suspendCheck = _clock.UtcNow + CancelledWarmupSuspendDuration;
                    }
                }
            }
            else if (_memory.IsOverutilized)
            {
                if (consecutiveOverutilizationDays == 0)
                {
                    // The base drop size is computed once per run of consecutive overutilized
                    // cycles, as a tenth of all hot events.
                    daysToDrop = Enumerate(TraversalDirection.Forward)
                                     .Where(seg => seg.IsHot)
                                     .Sum(seg => seg.HotCount) / 10;
                }

                // The target is the base (at least 50,000), doubled for each consecutive
                // overutilized cycle up to a factor of 1,024. With 2,000,000 hot events the base
                // is 200,000, so the first cycle targets 200,000, the next 400,000, then 800,000.
                var minToDrop = Math.Max(daysToDrop, 50_000) * (int) Math.Pow(2, Math.Min(consecutiveOverutilizationDays, 10));

                var qty = 0;
                // Oldest hot, non-empty segments are taken until the running count reaches the
                // target. Because the count is checked before adding each segment, the one that
                // crosses the target is included. With 30,000, 40,000 and 50,000 events and a
                // 50,000 target, the first two are cooled (70,000). ToArray runs the counting
                // lambda once.
                var cooldownCandidates = Enumerate(TraversalDirection.Forward)
                    .Where(seg => seg.IsHot && seg.HotCount > 0)
                    .TakeWhile(seg =>
                    {
                        var qtyCache = qty;
                        qty += seg.HotCount;
                        return qtyCache < minToDrop;
                    })
                    .ToArray();

                if (cooldownCandidates.Length > 0)
                {
                    consecutiveOverutilizationDays++;
                    isSomethingHappening = true;

                    foreach (var cooldownCandidate in cooldownCandidates)
                    {
                        if (cancelRM.IsCancellationRequested) break;

                        _log.Information(
                            "Memory is overutilized, so cooling down segment {Segment} ({HotCount} events)",
                            cooldownCandidate,
                            cooldownCandidate.HotCount);

                        cooldownCandidate.CoolDown();
                    }

                    if (!cancelRM.IsCancellationRequested)
                    {
                        GC.Collect();
                    }
                }
                else
                {
                    _log.Debug("Memory is overutilized, but the cache is completely cold");
                }
            }

            // A cycle that cooled nothing resets the escalation, so the next overutilized cycle
            // recomputes the base.
            if (!isSomethingHappening)
            {
                consecutiveOverutilizationDays = 0;
            }

            // Five one-second sleeps give a cycle of about five seconds while still noticing
            // cancellation within a second.
            for (var i = 0; i < 5; i++)
            {
                Thread.Sleep(TimeSpan.FromSeconds(1.0));
                if (cancelRM.IsCancellationRequested)
                    break;
            }
        }

        _log.Debug("Shutting down");
    }

    /// <summary>
    /// Warms segments newest first until memory reaches capacity or a segment warm-up returns
    /// false. Exceptions are logged and swallowed, so ManageResources still marks warm-up complete.
    /// </summary>
    private void WarmUpCache(CancellationToken cancelRM)
    {
        try
        {
            using (var op = Operation.Begin("Initial memory cache warm-up"))
            {
                _log.Information("Cache warm-up is required");

                var shared = new SharedAssets();
                var warmedUp = 0;

                foreach (var seg in Enumerate(TraversalDirection.Backward))
                {
                    if (cancelRM.IsCancellationRequested)
                    {
                        op.Cancel();
                        return;
                    }

                    if (_memory!.IsAtCapacity)
                        break;

                    // When the shared deduplication buffer fills, it is reset before the next
                    // segment is loaded.
                    if (shared.IsAtCapacity)
                    {
                        _log.Information("Deduplication buffer renewed on reaching {@Shared}", shared);
                        shared.ResetSingleThreaded();
                    }

                    if (!seg.IsHot)
                    {
                        if (!WarmUpSegment(seg, cancelRM, shared))
                            break;

                        warmedUp++;
                    }
                }

                op.Complete();
                _log.Information("{WarmSegments} segments warmed up ({@Shared})", warmedUp, shared);
            }
        }
        catch (Exception e)
        {
            _log.Error(e,
                "Cache warmup failed; the system will continue managing cache resources, however " +
                "this problem indicates critical storage issues and should be investigated");
        }
    }

    /// <summary>
    /// Returns true once the segment is hot. It returns false after cancellation or on reaching
    /// memory capacity, with the segment set back to cold. Exceptions also leave it cold and are
    /// rethrown.
    /// </summary>
    private bool WarmUpSegment(Segment seg, CancellationToken cancelRM, SharedAssets shared)
    {
        _log.Debug("Warming up segment {Segment}", seg);

        // Warming starts before the storage read, so writes arriving during the load are queued in
        // the segment and merged by WarmupComplete.
        seg.BeginWarmingUp();

        var cache = ImmutableSortedSet<StructuredEvent>.Empty.ToBuilder();
        var range = new EventStoreRange {Bounds = seg.Range.ToDateTimeRange().ToBounds()};
        IEnumerable<StructuredEvent>? events = null;

        // Opening the stream is tried up to three times. On the last failure, or once cancellation
        // is requested, the segment goes back to cold and the exception is rethrown.
        for (var tries = 3; tries > 0; tries--)
        {
            try
            {
                events = _engine.Get(range, null, cancelRM, shared);
                break;
            }
            catch (Exception e)
            {
                if (tries > 1 && !cancelRM.IsCancellationRequested)
                {
                    _log.Warning(e, "Opening stream for segment warm-up failed; retrying...");
                }
                else
                {
                    seg.CancelWarmup();
                    throw;
                }
            }
        }

        // Enumeration errors are not retried; the segment goes back to Cold before they are
        // rethrown.
        try
        {
            foreach (var evt in events!)
            {
                if (cancelRM.IsCancellationRequested)
                {
                    _log.Debug("Shutting down during segment warmup");
                    seg.CancelWarmup();
                    return false;
                }

                // Checked per event, so a load that would push memory past capacity stops part-way
                // and the partial set is discarded.
                if (_memory!.IsAtCapacity)
                {
                    _log.Information("Cancelling segment warm-up to avoid swapping");
                    seg.CancelWarmup();
                    GC.Collect();
                    return false;
                }

                cache.Add(evt);
            }
        }
        catch
        {
            seg.CancelWarmup();
            throw;
        }

        _log.Debug("Segment {Segment} warmed up with {SegmentSize} events", seg, cache.Count);

        seg.WarmupComplete(cache.ToImmutable());

        return true;
    }

    /// <summary>
    /// Lazy iterator: the bounds are read under the lock at the first MoveNext, not at the call,
    /// and the lock is released before any segment is yielded. Requested bounds are clamped to the
    /// known first and last segments. No segments, or a start after the end, yields nothing.
    /// Missing segments in between are created through GetSegment.
    /// </summary>
    public IEnumerable<Segment> Enumerate(TraversalDirection direction, DateTimeRangeBounds range = default)
    {
        SegmentRange? from = null;
        SegmentRange? to = null;

        if (range.Start != null) from = SegmentRange.InclusiveOf(range.Start.Value);
        if (range.End != null) to = SegmentRange.InclusiveOfEnd(range.End.Value);

        lock (_sync)
        {
            if (_fromFirst == null || _toLast == null)
                yield break;

            if (from == null) from = _fromFirst;
            if (to == null) to = _toLast;

            if (from < _fromFirst) from = _fromFirst;
            if (to > _toLast) to = _toLast;
        }

        if (from > to)
            yield break;

        if (direction == TraversalDirection.Forward)
        {
            for (var seg = from!.Value; seg <= to; seg = seg.Next())
                yield return GetSegment(seg);
        }
        else
        {
            for (var seg = to!.Value; seg >= from; seg = seg.Previous())
                yield return GetSegment(seg);
        }
    }

    public Segment GetSegment(DateTime utcTimestamp) => GetSegment(SegmentRange.InclusiveOf(utcTimestamp));

    /// <summary>
    /// Before Enable, unknown ranges map to the shared cold Segment.Empty, so their notifications
    /// are dropped. After it, a new segment starts hot with an empty cache, or cold in read-through
    /// mode, and may widen the first or last bound.
    /// </summary>
    private Segment GetSegment(SegmentRange segmentRange)
    {
        lock (_sync)
        {
            if (_segments.TryGetValue(segmentRange, out var seg))
                return seg;

            if (!_enabled)
                return Segment.Empty;

            var created = new Segment(segmentRange, !_readThrough);
            _segments.Add(segmentRange, created);

            if (_fromFirst == null)
                _fromFirst = _toLast = segmentRange;
            else if (_fromFirst.Value > segmentRange)
                _fromFirst = segmentRange;
            else if (_toLast!.Value < segmentRange)
                _toLast = segmentRange;

            return created;
        }
    }

    public void GetMetrics(EventStoreMetrics metrics)
    {
        lock (_sync)
        {
            // Only hot segments holding events are counted; their counts are read without each
            // segment's lock.
            var segments = _segments
                .Where(s => s.Value.IsHot && s.Value.HotCountUnreliable != 0)
                .Select(s => s.Value)
                .ToArray();

            var firstSegment = segments.FirstOrDefault();
            var lastSegment = segments.LastOrDefault();

            var from = firstSegment?.Range.StartUtc;
            var to = lastSegment?.Range.EndUtc;

            // CacheRange is null when no segment qualifies or the start falls after the end;
            // DaysCached is then zero.
            metrics.CacheRange = from != null && to != null && from <= to
                ? new DateTimeRange(from.Value, to.Value)
                : null;

            metrics.DaysCached = metrics.CacheRange?.Duration.TotalDays ?? 0.0;
            metrics.EventsCached = segments.Sum(s => s.HotCountUnreliable);
            metrics.IsWarmingUp = !_warmupComplete;
            metrics.MemoryThresholds = _memory?.MemoryThresholds;
        }
    }

    public void ReportDiagnostics(DiagnosticReport report, EventStoreMetrics metrics)
    {
        double? currentUtilization;
        // The utilization is null in read-through mode because no monitor exists.
        lock (_sync) currentUtilization = _memory?.DiagnosticCurrentUtilization;

        using var data = report.BeginDataSection("Event Store RAM Cache");
        data.WriteData("Is Enabled", metrics.MemoryThresholds != null);
        data.WriteData("Days Cached", metrics.DaysCached);
        data.WriteData("Events Cached", metrics.EventsCached);
        data.WriteData("Is Warming Up", metrics.IsWarmingUp);
        data.WriteData("Computed System Memory Utilization", currentUtilization);
        data.WriteData("Memory Utilization Limit", metrics.MemoryThresholds?.OverutilizationThreshold);
        data.WriteData("Memory Capacity Threshold", metrics.MemoryThresholds?.CapacityThreshold);
        data.WriteData("Memory Underutilization Threshold", metrics.MemoryThresholds?.UnderutilizationThreshold);
    }
}
