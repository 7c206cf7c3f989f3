/*
 * Tests a single-day LMDB extent: reading a time range in both directions, applying a parsed
 * filter, reading on after a paging key, and reporting a parse error. Each reading test builds an
 * engine and writes five events for Day into an extent file in the temporary folder. Dispose
 * removes that folder if it was created.
 */
using Flare.Events;
using Flare.Expressions;
using Flare.Expressions.Parser;
using Flare.Semantics;
using Flare.Storage;
using Flare.Storage.Extents;
using Flare.Storage.Lmdb;
using Flare.Time;
using Xunit;

namespace Seq.Tests.Flare;

public sealed class LmdbExtentTests : IDisposable
{
    static readonly DateTime Day = new(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);

    readonly string _folder = Path.Combine(Path.GetTempPath(), "flare-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// arrival becomes the arrival order checked by the assertions. Both the rendered message and
    /// the template carry Count.
    /// </summary>
    static StructuredEvent Event(int arrival, int hour, string level, decimal count) =>
        new(arrival, Day.AddHours(hour), 1u, level, null, $"Processed {count} items", "Processed {Count} items",
            new Dictionary<string, object?> { ["Count"] = count }, null);

    /// <summary>
    /// The five events sit at hours 1, 5, 9, 13 and 20 with arrival orders 1 to 5. The levels are
    /// Information, Error, Error, Warning and Error, and the counts are 1, 7, 2, 9 and 12.
    /// </summary>
    global::Flare.Storage.StorageExtent CreateExtentWithEvents()
    {
        var engine = new LmdbStorageEngine(64 * 1024 * 1024);
        var extent = engine.CreateExtent(ExtentRange.InclusiveOf(Day), Path.Combine(_folder, engine.ExtentDataFileName));
        extent.Add(new[]
        {
            Event(1, 1, "Information", 1),
            Event(2, 5, "Error", 7),
            Event(3, 9, "Error", 2),
            Event(4, 13, "Warning", 9),
            Event(5, 20, "Error", 12),
        }, lazyFlush: false);
        return extent;
    }

    [Fact]
    public void ReturnsTheEventsOfATimeRangeInBothDirections()
    {
        using var extent = CreateExtentWithEvents();
        // From hour 5 to hour 20 with an exclusive end, arrivals 2, 3 and 4 match, and arrival 5
        // at hour 20 does not.
        var bounds = new DateTimeRangeBounds(Day.AddHours(5), Day.AddHours(20));

        var forward = extent.Get(new EventStoreRange { Bounds = bounds, Direction = TraversalDirection.Forward },
            new RetrievalStatistics(), CancellationToken.None, null!).ToList();
        var backward = extent.Get(new EventStoreRange { Bounds = bounds, Direction = TraversalDirection.Backward },
            new RetrievalStatistics(), CancellationToken.None, null!).ToList();

        Assert.Equal(new long[] { 2, 3, 4 }, forward.Select(e => e.ArrivalOrder));
        Assert.Equal(new long[] { 4, 3, 2 }, backward.Select(e => e.ArrivalOrder));
        Assert.Equal(Day.AddHours(5), forward[0].UtcTimestamp);
        Assert.Equal("Error", forward[0].Level);
        Assert.Equal(7m, forward[0].Properties["Count"]);
    }

    [Fact]
    public void AppliesAParsedFilterToTheEventsItReads()
    {
        using var extent = CreateExtentWithEvents();
        // The ci suffix lets 'error' match the stored 'Error'. Count >= 7 then keeps arrival 2
        // (count 7) and arrival 5 (count 12), drops arrival 3 (count 2), and arrival 4 is a
        // Warning.
        var filter = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter("@Level = 'error' ci and Count >= 7"));

        var matching = extent.Get(new EventStoreRange { Filter = filter, Direction = TraversalDirection.Forward },
            new RetrievalStatistics(), CancellationToken.None, null!).ToList();

        Assert.Equal(new long[] { 2, 5 }, matching.Select(e => e.ArrivalOrder));
    }

    [Fact]
    public void AnExactIdFilterReadsOnAfterAPagingKey()
    {
        using var extent = CreateExtentWithEvents();
        // The id filter names the event at arrival 4, hour 13, and reading starts after the key of
        // arrival 2. The id match is still found past that paging point.
        var id = EventAsDocument.ToEventDocumentId(StorageEvent.MakeKey(4, Day.AddHours(13)));
        var filter = FilterPlanner.Plan(FlareExpressionParser.ParseExactFilter($"@Id = '{id}'"));

        var matching = extent.Get(new EventStoreRange { Filter = filter, StartAfterKey = StorageEvent.MakeKey(2, Day.AddHours(5)), Direction = TraversalDirection.Forward },
            new RetrievalStatistics(), CancellationToken.None, null!).ToList();

        Assert.Equal(new long[] { 4 }, matching.Select(e => e.ArrivalOrder));
    }

    [Fact]
    public void AMalformedFilterYieldsTheParsersError()
    {
        // TryParseFilter reports malformed input by returning false with a null expression and an
        // error mentioning the unexpected token.
        Assert.False(FlareExpressionParser.TryParseFilter("Count >= and", out var expression, out var error));
        Assert.Null(expression);
        Assert.Contains("unexpected", error);
    }
}
