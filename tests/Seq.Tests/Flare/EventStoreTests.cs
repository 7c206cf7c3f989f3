/*
 * Tests the Flare event store, built over a storage engine with caching off and a segment cache
 * running on a worker pool. The constructor wires up the engine, the cache and the store, enabling
 * the cache only after the store exists. Dispose stops the workers, then disposes the engine and
 * deletes the folder. One test reads a time range forward and backward; the other drives a single
 * segment's warm-up directly.
 */
extern alias flare;
using System.Collections.Immutable;
using Flare.Broadcast;
using Flare.Cache;
using flare::Flare.Diagnostics.Memory;
using Flare.Events;
using Flare.Expressions;
using Flare.Expressions.Parser;
using Flare.MemoryEncoding;
using Flare.Platform;
using Flare.Queries;
using Flare.Storage;
using Flare.Time;
using Flare.Workers;
using Xunit;

namespace Seq.Tests.Flare;

public sealed class EventStoreTests : IDisposable
{
    static readonly DateTime Day = new(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);

    readonly string _folder = Path.Combine(Path.GetTempPath(), "flare-" + Guid.NewGuid().ToString("N"));
    readonly WorkerPool _workerPool = new();
    readonly StorageEngine _engine;
    readonly EventStore _store;

    public EventStoreTests()
    {
        _engine = new StorageEngine(Path.Combine(_folder, "stream"), enableCaching: false, new PerformanceCounters());
        var cache = new SegmentCache(_engine, _workerPool, MemoryThresholds.None(), SystemClock.Instance, new SystemMemory());
        _store = new EventStore(_engine, cache, new BroadcastChannel(), EventStore.DefaultDiskReaderLimit);
        cache.Enable();
    }

    public void Dispose()
    {
        // Workers are stopped before the engine is disposed and its folder deleted.
        _workerPool.Stop();
        _engine.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Builds an event at the given hour of Day, with a serialized property document holding the
    /// event type, level, template and Count.
    /// </summary>
    static StorageEventCreationData Event(int hour, string level, decimal count) =>
        new(Day.AddHours(hour), 1u, Serializer.Serialize(new Dictionary<string, object?>
        {
            ["@i"] = 1m,
            ["@l"] = level,
            ["@mt"] = "Processed {Count} items",
            ["Count"] = count
        }));

    [Fact]
    public void ReturnsTheEventsOfATimeRangeInBothDirections()
    {
        _store.Add(new[] { Event(1, "Information", 1), Event(5, "Error", 7), Event(9, "Error", 2), Event(13, "Warning", 9) });
        // The start bound is inclusive and the end exclusive: hours 5 and 9 are returned, hour 13
        // is not, and hour 1 falls before the start.
        var bounds = new DateTimeRangeBounds(Day.AddHours(5), Day.AddHours(13));

        var forward = _store.Get(new EventStoreRange { Bounds = bounds, Direction = TraversalDirection.Forward }, CancellationToken.None).ToList();
        var backward = _store.Get(new EventStoreRange { Bounds = bounds, Direction = TraversalDirection.Backward }, CancellationToken.None).ToList();

        Assert.Equal(new[] { Day.AddHours(5), Day.AddHours(9) }, forward.Select(e => e.UtcTimestamp));
        Assert.Equal(new[] { Day.AddHours(9), Day.AddHours(5) }, backward.Select(e => e.UtcTimestamp));
        Assert.Equal(7m, forward[0].Properties["Count"]);
    }

    [Fact]
    public void AnEventAddedAndDeletedWhileItsDayWarmsUpStaysDeleted()
    {
        // A cold segment for Day. The add and the delete below both arrive while it warms up, and
        // they must still hold once the empty warm-up result lands.
        var segment = new Segment(SegmentRange.InclusiveOf(Day), isHot: false);
        var added = new StructuredEvent(1, Day.AddHours(1), 1u, "Information", null, null, "Processed {Count} items", null, null);

        segment.BeginWarmingUp();
        segment.OnAdded(added);
        // Deletes by the key of the event just added.
        segment.OnDeleted(StructuredEvent.EquivalentOf(added.Key!.Value));
        segment.WarmupComplete(ImmutableSortedSet<StructuredEvent>.Empty);

        // After warm-up completes the segment has a read cache, and the later deletion outweighs
        // the earlier add, leaving it empty.
        Assert.True(segment.TryGetReadCache(out var cache));
        Assert.Empty(cache!);
    }
}
