/*
 * Builds a storage engine in a temporary directory, adds four log events to the stream and two
 * metric samples to the series, and checks search, queries and metric lookups through DataStore.
 * All of them fall a few seconds after a fixed start time, so a one-minute range from that start
 * covers them all. Dispose closes the engine before deleting its directory.
 */
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Events;
using Seq.Engine.Expressions;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Seq.Engine.Structured;
using Seq.Engine.Time;

namespace Seq.Tests.Engine;

public sealed class DataStoreTests : IDisposable
{
    static readonly DateTime At = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    readonly string _path = Path.Combine(Path.GetTempPath(), "seq-engine-" + Guid.NewGuid().ToString("n"));
    readonly StorageEngine _engine;
    readonly DataStore _dataStore;

    public DataStoreTests()
    {
        _engine = new StorageEngine(_path);
        var events = new EventStore(_engine, new BroadcastChannel());
        // Three events are Errors and one is a Warning. Their applications are web, api, Web and
        // web, with elapsed times of 250, 400, 320 and 90; the filter and grouping tests rely on
        // these values.
        events.Add(new[] { Event(1, "Error", "web", 250), Event(2, "Error", "api", 400), Event(3, "Warning", "Web", 320), Event(4, "Error", "web", 90) }
            .Select(e => (EventEncoder.Encode(e), StorageSchema.Stream)).ToArray());
        events.Add(new[] { Sample(1, "queue", "orders", "queue_length", "Gauge", "Items waiting"), Sample(2, "route", "/api", "requests", "Sum", "Requests handled") }
            .Select(e => (EventEncoder.Encode(e), StorageSchema.Series)).ToArray());
        _dataStore = new DataStore(events, SystemClock.Instance);
    }

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_path, true);
    }

    static StructuredEvent Event(int second, string level, string application, int elapsed) => new(At.AddSeconds(second), 0, null, level, null,
        $"Request from {application}", null, new Dictionary<string, object?> { ["Application"] = application, ["Elapsed"] = elapsed },
        [], null, null, null, null, null, null, null, null, null);

    /// <summary>
    /// Each sample holds one dimension attribute and one metric with the value 7, plus metadata
    /// giving that metric's kind, unit and description.
    /// </summary>
    static StructuredEvent Sample(int second, string attribute, string value, string metric, string kind, string description) => new(At.AddSeconds(second), 0,
        null, null, null, null, null, new Dictionary<string, object?> { [attribute] = value, [metric] = 7m }, [], null, null, null, null, null, null, null, null,
        new Dictionary<string, object?> { [metric] = new Dictionary<string, object?> { ["kind"] = kind, ["unit"] = "{item}", ["description"] = description } });

    [Fact]
    public void SearchFilterIsCheckedAndEvaluatedAgainstStoredEvents()
    {
        // The ci modifier lets Web match 'web'. With Elapsed > 100, events 1 (web, 250) and 3
        // (Web, 320) match, while event 4 (web, 90) does not, and results come newest first.
        UserExpressionSyntax.ToStrictFilter("Application = 'web' ci and Elapsed > 100", out var strict, out var matchedAsText, out var reason);
        Assert.False(matchedAsText, reason);

        var (events, _) = _dataStore.Search(10, filter: UserExpressionSyntax.ParseStrictFilter(strict));

        Assert.Equal([At.AddSeconds(3), At.AddSeconds(1)], events.Select(e => e.Timestamp));
        Assert.Equal("Warning", events[0].Level);

        // A malformed regular expression is not rejected outright: the filter falls back to a text
        // match, and the reason says why.
        UserExpressionSyntax.ToStrictFilter("@Message = /(web/", out strict, out matchedAsText, out reason);
        Assert.True(matchedAsText);
        Assert.StartsWith("Malformed regular expression", reason);
    }

    [Fact]
    public void GroupedCountIsExecutedOverStoredEvents()
    {
        var result = _dataStore.Query("select count(*) as total from stream where @Level = 'Error' group by Application order by total desc",
            new DateTimeRangeBounds(At, At.AddMinutes(1)));

        Assert.False(result.HasErrors, string.Join("; ", result.Errors ?? []));
        Assert.Equal(["Application", "total"], result.Columns);
        // Of the three Errors, two come from web and one from api; the Web event is a Warning, so
        // the where clause excludes it before grouping.
        Assert.Equal([["web", 2m], ["api", 1m]], result.Rowset);
    }

    [Fact]
    public void DescendingTimeGroupedCountHoldsEveryBucketOfTheRange()
    {
        var result = _dataStore.Query("select count(*) from stream group by time(30s) order by time desc", new DateTimeRangeBounds(At, At.AddMinutes(1)));

        Assert.False(result.HasErrors, string.Join("; ", result.Errors ?? []));
        // A one-minute range in 30-second buckets gives two slices. The later one is empty but
        // still appears first with a count of 0, and the earlier one holds all four events.
        Assert.Equal([(At.AddSeconds(30), (object)0m), (At, 4m)], result.Slices!.Select(s => (s.SliceStartUtc, Assert.Single(s.Rowset)[0])));
    }

    [Fact]
    public void TimeOrderingGivenTwiceIsReportedAsAnError()
    {
        var result = _dataStore.Query("select count(*) from stream group by time(30s) order by time, time desc", new DateTimeRangeBounds(At, At.AddMinutes(1)));

        Assert.Contains("The `time` ordering can only be specified once.", result.Errors ?? []);
    }

    [Fact]
    public void PropertyNamedTimeCanBeGroupedOn()
    {
        // Without parentheses, time is read as a property name. No event has that property, so all
        // four fall into a single null group.
        var result = _dataStore.Query("select count(*) from stream group by time", new DateTimeRangeBounds(At, At.AddMinutes(1)));

        Assert.False(result.HasErrors, string.Join("; ", result.Errors ?? []));
        Assert.Equal([[null!, 4m]], result.Rowset);
    }

    [Fact]
    public void VariablesInTheOrderingAreBound()
    {
        // $sign is bound to -1, so ordering by total * -1 puts the larger count first, which gives
        // the same order as the descending query.
        var result = _dataStore.Query("select count(*) as total from stream where @Level = 'Error' group by Application order by total * $sign",
            new DateTimeRangeBounds(At, At.AddMinutes(1)), queryVariables: new Dictionary<string, object> { ["$sign"] = -1 });

        Assert.False(result.HasErrors, string.Join("; ", result.Errors ?? []));
        Assert.Equal([["web", 2m], ["api", 1m]], result.Rowset);
    }

    [Fact]
    public void MetricDefinitionsDimensionsAndValuesAreFoundInStoredSeries()
    {
        var bounds = new DateTimeRangeBounds(At, At.AddMinutes(1));

        // The free-text filter matches only the queue metric's description, and grouping by queue
        // yields orders as the group key.
        var definition = Assert.Single(_dataStore.SearchMetricDefinitions(bounds, UserExpressionSyntax.ParseStrictFilter("\"waiting\""),
            [UserExpressionSyntax.ParseQueryExpression("queue")], 10, default));
        Assert.Equal(("queue_length", "Gauge", "{item}", "Items waiting"), (definition.Name, definition.Kind, definition.Unit, definition.Description));
        Assert.Equal(["orders"], definition.GroupKey);

        Assert.Equal(["route"], _dataStore.SearchMetricDimensions(bounds, null, "requests", 10, default).Select(d => d.Accessor));
        Assert.Equal(["/api"], _dataStore.SearchMetricDimensionValues(bounds, null, UserExpressionSyntax.ParseQueryExpression("route"), 10, default));
        // A range that starts one minute after the samples and has no end finds no definitions.
        Assert.Empty(_dataStore.SearchMetricDefinitions(new DateTimeRangeBounds(At.AddMinutes(1), null), null, [], 10, default));
    }
}
