/*
 * Exercises retention and storage maintenance against a native event store and a document
 * metastore kept in a temporary storage layout. The first test stores a signal that matches error
 * events and a policy that removes that signal's events after one day. It runs the retention
 * processor once and checks that only the old error is deleted. The second test records 512 MiB as
 * ingested and runs one storage maintenance pass. It then checks that the stored signal's index
 * has been declared in sys_indexes.
 */
using Flare;
using Seq.Cli.Features;
using Seq.Config;
using Seq.Data.Retention;
using Seq.Data.Shared;
using Seq.Data.Signals;
using Seq.Data.Signals.Expressions;
using Seq.Engine;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Flat;
using Seq.Engine.Queries;
using Seq.Engine.Structured;
using Seq.Engine.Time;
using Seq.Features.DiskStorage;
using Seq.Features.Indexing;
using Seq.Features.Retention;
using Seq.Metastore.Native;

namespace Seq.Tests.Features;

public sealed class RetentionTests : IDisposable
{
    readonly StorageLayout _layout = new(Path.Combine(Path.GetTempPath(), "seq-retention-" + Guid.NewGuid().ToString("n")));

    public void Dispose()
    {
        if (Directory.Exists(_layout.StorageRootPath))
            Directory.Delete(_layout.StorageRootPath, true);
    }

    /// <summary>
    /// Encodes a minimal structured event with the given time and level and the text Checked. It is
    /// paired with the stream schema that the event store's Add takes.
    /// </summary>
    static (FlatEvent, StorageSchema) Event(DateTime timestamp, string level) =>
        (EventEncoder.Encode(new StructuredEvent(timestamp, 0, null, level, null, "Checked", "Checked", SchematicProperties.Empty, [],
            null, null, null, null, null, null, null, null, null)), StorageSchema.Stream);

    [Fact]
    public void APolicyRemovesTheEventsOfItsSignalOlderThanItsRetentionTime()
    {
        using var storage = new NativeStorage(_layout.StreamPath, new StorageNodeConfiguration(StorageNodeType.Standalone, "test"),
            new byte[32], new BroadcastChannel(), null!);
        using var documents = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare"));
        var now = DateTime.UtcNow;
        // Three events go in: a 3-day-old error, a 3-day-old warning and a 1-minute-old error. A
        // 1-day policy on the error signal should remove only the first.
        storage.EventStore.Add([Event(now.AddDays(-3), "Error"), Event(now.AddDays(-3), "Warning"), Event(now.AddMinutes(-1), "Error")]);
        using (var session = documents.BeginSession())
        {
            var errors = new Signal("Errors", [new DescriptiveFilter("@Level = 'Error'")]) { Id = session.NewId<Signal>() };
            session.Store(errors);
            // The policy keeps events for one day and targets only the Errors signal, through a
            // concrete expression that names the signal's id.
            session.Store(new RetentionPolicy(TimeSpan.FromDays(1), session.NewId<RetentionPolicyBookmark>())
            {
                Id = session.NewId<RetentionPolicy>(),
                RemovedSignalExpression = new ConcreteSignalExpression(errors.Id)
            });
        }

        var status = new RetentionProcessingStatus();
        new RetentionProcessor(new DataStore(storage.EventStore, SystemClock.Instance), documents, SystemClock.Instance, status)
            .Apply(CancellationToken.None);

        // No system status message means this retention run reported no problem.
        Assert.False(status.TryGetSystemStatusMessage(out _));

        // The remaining levels come back in stored order: the old warning first, then the recent
        // error.
        var remaining = storage.EventStore.Query("select @l from stream").Select(r => (string?)r.ColumnValues[0]).ToList();
        Assert.Equal(["Warning", "Error"], remaining);
    }

    [Fact]
    public void AStorageMaintenanceRunDeclaresTheIndexOfAnIndexedSignal()
    {
        using var storage = new NativeStorage(_layout.StreamPath, new StorageNodeConfiguration(StorageNodeType.Standalone, "test"),
            new byte[32], new BroadcastChannel(), null!);
        using var documents = new NativeDocumentStore(Path.Combine(_layout.DocumentsPath, "metastore.flare"));
        var errors = new Signal("Errors", [new DescriptiveFilter("@Level = 'Error'")]);
        using (var session = documents.BeginSession())
        {
            errors.Id = session.NewId<Signal>();
            session.Store(errors);
        }

        var dataStore = new DataStore(storage.EventStore, SystemClock.Instance);
        var ingested = new StoredInt64MetricValue(0);
        // The schedule reads ingestion volume from this metric; 512 MiB is recorded on it before
        // the task executes.
        var schedule = new StorageMaintenanceSchedule(SystemClock.Instance, ingested);
        ingested.Add(512 * 1024 * 1024);
        // The maintenance task combines retention, optimization with indexing, and free-space
        // tracking. Only the indexer's effect is asserted below.
        new StorageMaintenanceTask(
                new RetentionProcessor(dataStore, documents, SystemClock.Instance, new RetentionProcessingStatus()),
                new StorageOptimizer(dataStore, new StorageOptimizationStatus(), new EventStoreIndexer(dataStore, documents, new IndexingStatus())),
                new FreeStorageSpaceTracker(new SeqStorageConfig()), schedule)
            .Execute(CancellationToken.None);

        // Each declared index is read back as a key and must equal the IndexId that the Errors
        // signal now carries.
        var declared = storage.EventStore.Query("select id() from sys_indexes").Select(r => Serializer.AsKey(r.ColumnValues[0]));
        Assert.Equal([new Key(errors.IndexId!.Value)], declared);
    }
}
