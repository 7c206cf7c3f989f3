using System.Text;
using Flare.Native;
using Seq.Engine;
using Seq.Engine.Expressions;
using Seq.Engine.Expressions.Native;
using Seq.Engine.Flat;
using Seq.Engine.Queries.Native;
using Seq.Engine.Queries.Parser;
using Seq.Engine.Queries.Planner;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Range = Flare.Native.Range;

namespace Seq.Tests.FlareNative;

public class StoreTests : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), "flare-" + Guid.NewGuid().ToString("n"));

    public void Dispose()
    {
        if (Directory.Exists(_path))
            Directory.Delete(_path, true);
    }

    [Fact]
    public void CommittedWritesAreReadBackInKeyOrderAfterReopening()
    {
        using (var store = Store.OpenStandalone(_path, false))
        {
            using (var writer = store.BeginWrite())
            {
                writer.Put(new Key(20, 0), Encoding.UTF8.GetBytes("second"));
                writer.Put(new Key(10, 5), Encoding.UTF8.GetBytes("first, and longer than the first buffer"));
                writer.Put(new Key(30, 0), Encoding.UTF8.GetBytes("third"));
                writer.Commit();
            }

            using (var uncommitted = store.BeginWrite())
                uncommitted.Put(new Key(40, 0), Encoding.UTF8.GetBytes("aborted"));

            Assert.Equal(["first, and longer than the first buffer", "second", "third"], ReadAll(store, Unbounded, Ordering.Forward));
        }

        using (var reopened = Store.OpenStandalone(_path, false))
        {
            Assert.Equal(["third", "second", "first, and longer than the first buffer"], ReadAll(reopened, Unbounded, Ordering.Backward));

            var fromSecond = new Range(Bound.Inclusive(new Key(20, 0)), Bound.Exclusive(new Key(30, 0)));
            Assert.Equal(["second"], ReadAll(reopened, fromSecond, Ordering.Forward));
        }
    }

    [Fact]
    public void QueryReturnsExactlyTheEventsAFormattedFilterMatches()
    {
        var at = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        StructuredEvent Event(ulong arrival, string? level, string application) => new(at, arrival, null, level, null, "Request from " + application,
            null, new Dictionary<string, object?> { ["Application"] = application }, [], null, null, null, null, null, null, null, null, null);

        using var store = Store.OpenStandalone(_path, false);
        using (var writer = store.BeginWrite())
        {
            foreach (var evt in new[] { Event(1, "Error", "web"), Event(2, null, "web"), Event(3, "Error", "api"), Event(4, "Warning", "Web") })
            {
                var flat = EventEncoder.Encode(evt);
                writer.Put(new Key(flat.Key.Big, flat.Key.Little), flat.Value);
            }
            writer.Commit();
        }

        var filter = FilterPlanner.Plan(UserExpressionSyntax.ParseStrictFilter("@Level in ['Error', 'Warning'] and Application = 'web' ci"), StorageSchema.Stream);
        var where = SeqExpressionNativeQueryFormatter.FormatAsNativeQueryExpression(filter.Expression);

        Assert.Equal(["4", "1"], Select(store, "select sequence(id()) from stream where " + where + " order by id() desc"));
    }

    [Fact]
    public void GroupedCountsArePlannedFormattedAndAnsweredByPropertyAndByTime()
    {
        var at = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        using var store = Store.OpenStandalone(_path, false);
        using (var writer = store.BeginWrite())
        {
            foreach (var (minutes, application) in new[] { (5, "web"), (20, "api"), (130, "web") })
            {
                var flat = EventEncoder.Encode(new StructuredEvent(at.AddMinutes(minutes), (ulong)minutes, null, null, null, "Request", null,
                    new Dictionary<string, object?> { ["Application"] = application }, [], null, null, null, null, null, null, null, null, null));
                writer.Put(new Key(flat.Key.Big, flat.Key.Little), flat.Value);
            }
            writer.Commit();
        }

        var bounds = new DateTimeRangeBounds(at, at.AddHours(3));
        string Nql(string query)
        {
            Assert.True(QueryParser.TryParse(query, out var parsed, out _, out _));
            Assert.True(QueryPlanner.TryPlan(parsed, null, null, bounds, out var plan, out var errors), string.Join("; ", errors ?? []));
            return NativeQueryFormatter.ToNql(plan, bounds, bounds.End);
        }

        Assert.Equal(["\"web\",2", "\"api\",1"], Select(store, Nql("select count(*) as total from stream group by Application order by total desc")));
        var hour = TimeSpan.FromHours(1).Ticks;
        Assert.Equal([$"{at.Ticks},2", $"{at.Ticks + hour},0", $"{at.Ticks + 2 * hour},1"], Select(store, Nql("select count(*) from stream group by time(1h)")));
    }

    [Fact]
    public void QueryTextThatIsNotEvaluatedFailsInsteadOfReturningRows()
    {
        using var store = Store.OpenStandalone(_path, false);

        var ex = Assert.Throws<InvalidOperationException>(() => Select(store, "select distinct Application from stream"));
        Assert.Contains("does not evaluate this query", ex.Message);
    }

    static List<string> Select(Store store, string text)
    {
        var values = new List<string>();
        var buffer = new byte[256];
        using var cancel = NativeCancellationToken.Create();
        using var cursor = store.BeginQuery(new Query(Key.Empty, text, Bound.Unbounded(), Bound.Unbounded(), Ordering.Forward), cancel);
        for (var result = cursor.TryMoveNext(buffer); !result.IsDone; result = cursor.TryMoveNext(buffer))
        {
            result.GetRow(out _, out var row);
            var columns = new List<string>();
            while (row.TryGetColumn(out var column))
                columns.Add(Encoding.UTF8.GetString(column));
            values.Add(string.Join(",", columns));
        }

        return values;
    }

    static readonly Range Unbounded = new(Bound.Unbounded(), Bound.Unbounded());

    static List<string> ReadAll(Store store, Range range, Ordering ordering)
    {
        var values = new List<string>();
        var buffer = new byte[8];
        using var reader = store.BeginRead(range, ordering);
        while (true)
        {
            var result = reader.TryReadNext(buffer);
            if (result.IsBufferTooSmall(out var required))
            {
                buffer = new byte[required];
                continue;
            }

            if (result.IsDone)
                return values;

            result.GetData(out _, out var value);
            values.Add(Encoding.UTF8.GetString(value));
        }
    }
}
