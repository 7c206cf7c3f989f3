/*
 * Drives CLEF and raw-format JSON through the ingestion encoder and into a native event store. The
 * first test applies an API key's filter and applied properties. An event that passes the filter
 * is stored with the key's property value, one that fails is dropped, and malformed events are
 * refused with their line number in the error. The second test checks message rendering when only
 * the later token has a supplied rendering, and that a negative event type is refused.
 */
using Newtonsoft.Json.Linq;
using Seq.Config;
using Seq.Data.Inputs;
using Seq.Data.Shared;
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Time;
using Seq.Features.Inputs;
using Seq.InputOutput.Ingestion;
using Serilog;

namespace Seq.Tests.Ingestion;

public sealed class IngestionTests : IDisposable
{
    readonly string _streamPath = Path.Combine(Path.GetTempPath(), "seq-stream-" + Guid.NewGuid().ToString("n"));

    public void Dispose()
    {
        if (Directory.Exists(_streamPath))
            Directory.Delete(_streamPath, true);
    }

    [Fact]
    public async Task ClefEventsSentWithAnApiKeyPassItsFilterAndCarryItsAppliedPropertiesIntoTheStore()
    {
        using var storage = new NativeStorage(_streamPath, new StorageNodeConfiguration(StorageNodeType.Standalone, "test"),
            new byte[32], new BroadcastChannel(), null!);
        var dataStore = new DataStore(storage.EventStore, SystemClock.Instance);
        // The filter OrderId > 5 admits the first line (7) and drops the second (3). The applied
        // Environment value, Production, replaces the Staging value the event carried.
        var apiKey = new ApiKey("Checkout")
        {
            InputSettings = { Filter = new DescriptiveFilter("OrderId > 5"), AppliedProperties = { new EventProperty("Environment") { Value = "Production" } } }
        };
        var input = new InputApiKey(dataStore, apiKey);
        var timestampPolicy = input.CreateTimestampPolicy(SystemClock.Instance, new SeqStorageConfig(), Log.Logger);

        var ingested = new List<(FlatEvent, StorageSchema)>();
        foreach (var line in new[]
                 {
                     """{"@t":"2026-01-01T10:00:00Z","@mt":"Order {OrderId} placed","@l":"Warning","OrderId":7,"Environment":"Staging"}""",
                     """{"@t":"2026-01-01T10:00:01Z","@mt":"Order {OrderId} placed","OrderId":3}"""
                 })
        {
            var clef = IngestionSerializer.Deserialize(new StringReader(line))!;
            // The first argument is the line number that appears in refusal messages, as the later
            // checks show.
            Assert.True(IngestEncoder.FromClefFormat(1, clef, input.InputSettings.AppliedProperties, timestampPolicy, 512_000, out var created, out var error), error);
            // CanIngest tests the encoded event against the key's filter. Only passing events are
            // collected, then added to the store in one batch.
            if (input.CanIngest(dataStore, created.Value.Item1))
                ingested.Add(created.Value);
        }
        await storage.EventStore.AddAsync(ingested.ToArray());

        var row = Assert.Single(storage.EventStore.Query("select this() from stream"));
        // Decoding uses the key of the first collected event, which is the single row stored.
        var evt = EventEncoder.Decode(ingested[0].Item1.Key, (IReadOnlyDictionary<string, object?>)row.ColumnValues[0]!);
        Assert.Equal(new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), evt.Timestamp);
        Assert.Equal("Order 7 placed", evt.Message);
        Assert.Equal("Warning", evt.Level);
        Assert.Equal("Production", evt.Properties["Environment"]);

        var spanStartWithoutTrace = IngestionSerializer.Deserialize(new StringReader("""{"@t":"2026-01-01T10:00:00Z","@st":"2026-01-01T09:59:59Z","@mt":"Span"}"""))!;
        Assert.False(IngestEncoder.FromClefFormat(2, spanStartWithoutTrace, [], timestampPolicy, 512_000, out _, out var refusal));
        Assert.Contains("line 2", refusal);

        // 4294967296 is 2^32, one past the largest unsigned 32-bit value, so the event type is out
        // of range.
        var eventTypeOutOfRange = IngestionSerializer.Deserialize(new StringReader("""{"@t":"2026-01-01T10:00:00Z","@mt":"Started","@i":4294967296}"""))!;
        Assert.False(IngestEncoder.FromClefFormat(3, eventTypeOutOfRange, [], timestampPolicy, 512_000, out _, out refusal));
        Assert.Contains("line 3", refusal);
    }

    [Fact]
    public void ARawEventWithARenderingForOnlyItsLaterTokenRendersEachTokenFromItsOwnValue()
    {
        // Only Count has a supplied rendering. The expected text uses the plain values 12.5 and 7,
        // so neither Amount's 0.00 format nor Count's 007 rendering appears in the message.
        var raw = IngestionSerializer.Deserialize(new StringReader(
            """{"Timestamp":"2026-01-01T10:00:00Z","MessageTemplate":"Paid {Amount:0.00} for {Count:000} items","Properties":{"Amount":12.5,"Count":7},"Renderings":{"Count":[{"Format":"000","Rendering":"007"}]}}"""))!;
        Assert.True(IngestEncoder.FromRawFormat(raw, [], new AlwaysUseClientTimestamps(), 512_000, out var created, out var error), error);
        Assert.Equal("Paid 12.5 for 7 items", EventEncoder.Decode(created.Value.Item1).Message);

        ((JObject)raw)["EventType"] = -1;
        // With the raw object's EventType set to -1, the same input is refused and an error is
        // returned.
        Assert.False(IngestEncoder.FromRawFormat(raw, [], new AlwaysUseClientTimestamps(), 512_000, out _, out error));
        Assert.NotNull(error);
    }
}
