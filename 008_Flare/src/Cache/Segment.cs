/*
 * Holds the in-memory events for one segment range and keeps them in step with writes as the
 * segment moves between cold, warming and hot. When hot, adds, deletes and truncations go straight
 * into an immutable sorted set that readers take as a snapshot. When warming, they are queued and
 * replayed by WarmupComplete over the set loaded from storage. When cold, they are dropped. Every
 * state change happens under one per-segment lock, and the legal sequence is BeginWarmingUp, then
 * CancelWarmup or WarmupComplete, then CoolDown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Flare.Events;
using Flare.Time;

namespace Flare.Cache;

internal class Segment
{
    /// <summary>
    /// Shared placeholder with a default range that starts cold, so notifications sent to it are
    /// ignored while it stays that way.
    /// </summary>
    public static Segment Empty { get; } = new();

    private readonly object _sync = new();
    private readonly SegmentRange _range;

    /// <summary>
    /// Set only while the state is Hot and cleared when it leaves Hot. It is replaced, never
    /// changed in place, so a reference handed to a reader stays a consistent snapshot.
    /// </summary>
    private ImmutableSortedSet<StructuredEvent>? _cache;
    /// <summary>
    /// Adds seen while warming. Entries hit by a later truncation or delete are removed, so only
    /// adds that must survive the replay remain.
    /// </summary>
    private List<StructuredEvent>? _warmupAddQueue;
    private List<StructuredEvent>? _warmupDeleteQueue;
    private List<DateTimeRangeBounds>? _warmupTruncateBounds;
    private SegmentState _state;

    private Segment()
    {
        _state = SegmentState.Cold;
    }

    /// <summary>
    /// A hot segment starts with an empty set, so writes are cached at once with no load from
    /// storage.
    /// </summary>
    public Segment(SegmentRange range, bool isHot)
    {
        if (range == SegmentRange.Empty)
            throw new ArgumentOutOfRangeException(nameof(range));

        _range = range;
        _state = isHot ? SegmentState.Hot : SegmentState.Cold;

        if (isHot)
            _cache = ImmutableSortedSet<StructuredEvent>.Empty;
    }

    public override string ToString() => _range.ToString();

    public SegmentRange Range => _range;

    public bool IsHot { get { lock (_sync) { return _state == SegmentState.Hot; } } }

    public int HotCount => TryGetReadCache(out var cache) ? cache!.Count : 0;

    /// <summary>
    /// Reads the field without taking the lock, so it may miss a concurrent update. A cold segment
    /// gives zero.
    /// </summary>
    public int HotCountUnreliable => _cache?.Count ?? 0;

    public bool TryGetReadCache(out ImmutableSortedSet<StructuredEvent>? cache)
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
                case SegmentState.Hot:
                    _cache = _cache!.Add(evt);
                    break;
                case SegmentState.Warming:
                    _warmupAddQueue!.Add(evt);
                    break;
                case SegmentState.Cold: return;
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
                    _warmupTruncateBounds!.Add(bounds);
                    // Queued adds inside the bounds are discarded because adds are replayed last
                    // and would otherwise reappear after the truncation.
                    _warmupAddQueue = _warmupAddQueue!.Where(evt => !bounds.Includes(evt.UtcTimestamp)).ToList();
                    break;
                case SegmentState.Hot:
                    _cache = RemoveCacheRange(_cache!, bounds);
                    break;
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
                    _warmupDeleteQueue!.Add(evt);
                    // Matches with the default comparer, the same one the sorted set orders by, so
                    // a queued add equal to the deleted event is not replayed after the delete.
                    _warmupAddQueue!.RemoveAll(queued => Comparer<StructuredEvent>.Default.Compare(queued, evt) == 0);
                    break;
                case SegmentState.Hot:
                    _cache = _cache!.Remove(evt);
                    break;
                default: throw new InvalidOperationException("Unknown segment state.");
            }
        }
    }

    public void BeginWarmingUp()
    {
        lock (_sync)
        {
            if (_state != SegmentState.Cold)
                throw new InvalidOperationException("Segment is not cold, cannot begin warming up");

            _state = SegmentState.Warming;
            _warmupAddQueue = new();
            _warmupDeleteQueue = new();
            _warmupTruncateBounds = new();
        }
    }

    public void CancelWarmup()
    {
        lock (_sync)
        {
            if (_state != SegmentState.Warming)
                throw new InvalidOperationException("Segment is not warming, cannot cancel warm up");

            _state = SegmentState.Cold;
            _warmupAddQueue = null;
            _warmupDeleteQueue = null;
        }
    }

    public void WarmupComplete(ImmutableSortedSet<StructuredEvent> cache)
    {
        if (cache == null)
            throw new ArgumentNullException(nameof(cache));

        lock (_sync)
        {
            if (_state != SegmentState.Warming)
                throw new InvalidOperationException("Segment is not warming, cannot complete warm up");

            // Replay order is deletes, truncations, then adds. Any add that came before a delete
            // or truncation was already dropped from the queue, so the adds left came after them.
            // For example, an event added then deleted while warming leaves only the delete;
            // deleted then re-added leaves both, and the add wins.
            foreach (var evt in _warmupDeleteQueue!) cache = cache.Remove(evt);
            foreach (var bounds in _warmupTruncateBounds!) cache = RemoveCacheRange(cache, bounds);
            foreach (var evt in _warmupAddQueue!) cache = cache.Add(evt);

            _cache = cache;
            _state = SegmentState.Hot;
            _warmupAddQueue = null;
            _warmupDeleteQueue = null;
        }
    }

    private static ImmutableSortedSet<StructuredEvent> RemoveCacheRange(
        ImmutableSortedSet<StructuredEvent> cache,
        DateTimeRangeBounds bounds)
    {
        // Iterates the original immutable set while removing from the builder, so changing the
        // collection during the scan is allowed. Each call visits every cached event.
        var builder = cache.ToBuilder();

        foreach (var evt in cache)
            if (bounds.Includes(evt.UtcTimestamp))
                builder.Remove(evt);

        return builder.ToImmutable();
    }

    public void CoolDown()
    {
        lock (_sync)
        {
            if (_state != SegmentState.Hot)
                throw new InvalidOperationException("Segment is not hot, cannot cool down");

            _cache = null;
            _state = SegmentState.Cold;
        }
    }

    /// <summary>
    /// Returns at once when a cache exists or the segment is not warming, so a cold segment gives
    /// false. Otherwise it polls once a second, and elapsed counts only sleep intervals. A 2.5
    /// second timeout therefore checks at 1, 2 and 3 seconds before giving up. Cancellation is
    /// checked only after each sleep and throws OperationCanceledException.
    /// </summary>
    public bool WaitForReadCache(TimeSpan timeout, CancellationToken cancel, out ImmutableSortedSet<StructuredEvent>? cache)
    {
        lock (_sync)
        {
            cache = _cache;
            if (_cache != null || _state != SegmentState.Warming)
                return _cache != null;
        }

        var elapsed = TimeSpan.Zero;
        var interval = TimeSpan.FromSeconds(1.0);

        while (elapsed < timeout)
        {
            Thread.Sleep(interval);
            elapsed += interval;

            cancel.ThrowIfCancellationRequested();

            lock (_sync)
            {
                cache = _cache;
                if (_cache != null || _state != SegmentState.Warming)
                    return _cache != null;
            }
        }

        cache = null;
        return false;
    }
}
