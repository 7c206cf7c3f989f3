/*
 * Checks the upgrade paths from older storage formats. The stream migrator and its background pass
 * convert an LMDB event extent to the Flare format, an LMDB document database is copied into the
 * native metastore, and an ESENT document file is imported at node start only into an empty
 * metastore. A Flare extent test also checks which renderings an event keeps when stored. Every
 * test works under a unique temporary root that Dispose deletes with all its contents.
 */
using System.ComponentModel;
using System.Reflection;
using Flare.Events;
using Flare.Storage.Lmdb;
using Flare.Time;
using LightningDB;
using Seq.Cli.Features;
using Seq.Cluster;
using Seq.Config;
using Seq.Metastore.Migration;
using Seq.Metastore.Native;
using Seq.Migration;
using Seq.Migration.Documents;
using Seq.Migration.Documents.Lmdb;
using Seq.Migration.Engines.Flare;
using Xunit;

namespace Seq.Tests.Migration;

public sealed class LegacyStorageMigrationTests : IDisposable
{
    /// <summary>
    /// The start of the day that the extents cover; event times are whole hours after it.
    /// </summary>
    static readonly DateTime Day = new(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);

    readonly string _root = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    /// <summary>
    /// Builds a legacy structured event with the given arrival order, hour offset from Day and
    /// level. count fills both the rendered message and a decimal Count property, which the
    /// migrated copy must keep.
    /// </summary>
    static StructuredEvent Event(int arrival, int hour, string level, decimal count) =>
        new(arrival, Day.AddHours(hour), 1u, level, null, $"Processed {count} items", "Processed {Count} items",
            new Dictionary<string, object?> { ["Count"] = count }, null);

    string DocumentsPath => Path.Combine(_root, "Documents");

    NativeDocumentStore OpenMetastore() => new(Path.Combine(DocumentsPath, "metastore.flare"));

    [Fact]
    public void AnOlderLmdbExtentIsMigratedToFlareInTheBackgroundWithItsEvents()
    {
        // The extent folder is named by its day range and sits under the root's Extents folder,
        // and the migrator is given the root.
        var extentPath = Path.Combine(_root, "Extents", "2024-03-05_2024-03-06");
        var older = new LmdbStorageEngine(64 * 1024 * 1024);
        using (var extent = older.CreateExtent(global::Flare.Storage.Extents.ExtentRange.InclusiveOf(Day), Path.Combine(extentPath, older.ExtentDataFileName)))
            extent.Add([Event(1, 1, "Information", 1), Event(2, 5, "Error", 7), Event(3, 9, "Warning", 2)], lazyFlush: false);

        // The low-water mark lands at the end of the old extent's day, one day after Day.
        var result = StreamMigrator.Migrate(_root, Path.Combine(_root, "Stream", "Data"), SystemClock.Instance);
        Assert.Equal(Day.AddDays(1), result.LowWaterMark);

        var status = new StreamMigrationStatus();
        // Runs the background pass synchronously on this thread. Afterwards the status reports a
        // level, which must be Information.
        StreamMigrator.ContinueBackgroundMigration(_root, status, CancellationToken.None);
        Assert.True(status.TryGetStatus(out _, out var level));
        Assert.Equal("Information", level);

        // The LMDB data file is removed once converted. A Flare extent created over the same
        // folder reads back the three events in arrival order, with the timestamp, level, template
        // and decimal property intact.
        Assert.False(File.Exists(Path.Combine(extentPath, older.ExtentDataFileName)));
        var flare = new FlareStorageEngine();
        using var migrated = flare.CreateExtent(Seq.Storage.Events.Extents.ExtentRange.InclusiveOf(Day), Path.Combine(extentPath, flare.ExtentDataFileName));
        var events = migrated.Get(CancellationToken.None).ToList();
        Assert.Equal(new long[] { 1, 2, 3 }, events.Select(e => e.ArrivalOrder));
        Assert.Equal(Day.AddHours(5), events[1].UtcTimestamp);
        Assert.Equal("Error", events[1].Level);
        Assert.Equal("Processed {Count} items", events[1].MessageTemplate);
        Assert.Equal(7m, events[1].Properties["Count"]);
    }

    /// <summary>
    /// The template gives Count a format, but renderings has no entry for Count, only for Total.
    /// The stored event must not gain a rendering under Count.
    /// </summary>
    [Fact]
    public void AMigratedEventKeepsNoRenderingUnderATokenThatHadNone()
    {
        var flare = new FlareStorageEngine();
        using var extent = flare.CreateExtent(Seq.Storage.Events.Extents.ExtentRange.InclusiveOf(Day), Path.Combine(_root, "Extents", "2024-03-05_2024-03-06", flare.ExtentDataFileName));
        var renderings = new Dictionary<string, object> { ["Total"] = new object[] { new Dictionary<string, object> { ["Format"] = "0.00", ["Rendering"] = "7.00" } } };
        extent.Add([new StructuredEvent(1, Day, 1u, "Information", null, "Processed 002 of 7.00", "Processed {Count:000} of {Total:0.00}",
            new Dictionary<string, object?> { ["Count"] = 2m, ["Total"] = 7m }, renderings)]);

        var stored = Assert.Single(extent.Get(CancellationToken.None));
        Assert.False(stored.Renderings?.ContainsKey("Count") ?? false);
    }

    /// <summary>
    /// Writes three raw JSON documents into a single-file LMDB environment, then copies them into
    /// the native metastore through the non-public Migrate overload, without the defragmentation
    /// step. The migration-state document must then load as MigrationState, with its applied time.
    /// </summary>
    [Fact]
    public void AnOlderLmdbDocumentStoreIsMigratedIntoTheMetastoreWithItsDocuments()
    {
        var legacyPath = Path.Combine(DocumentsPath, "documents.lmdb");
        Directory.CreateDirectory(DocumentsPath);
        // NoSubDir makes legacyPath the data file itself rather than a directory holding it.
        using (var env = new LightningEnvironment(legacyPath) { MapSize = 16 * 1024 * 1024 })
        {
            env.Open(EnvironmentOpenFlags.NoSubDir);
            using var tx = env.BeginTransaction();
            using var db = tx.OpenDatabase();
            tx.Put(db, "user-admin"u8.ToArray(), """{"Id":"user-admin","Username":"admin"}"""u8.ToArray());
            tx.Put(db, "signal-errors"u8.ToArray(), """{"Id":"signal-errors","Title":"Errors"}"""u8.ToArray());
            tx.Put(db, "migration-state"u8.ToArray(), """{"Id":"migration-state","AppliedMigrations":{"Create the Administrator account":"2020-01-02T00:00:00Z"}}"""u8.ToArray());
            tx.Commit();
        }

        // The step that follows defragmentation in LegacyDocumentStoreMigrator.Migrate(documentsPath, ...)
        var migrate = typeof(LegacyDocumentStoreMigrator).GetMethod("Migrate", BindingFlags.NonPublic | BindingFlags.Static, [typeof(ILegacyDocumentStore), typeof(NativeDocumentStore)])!;
        using (var source = new LmdbDocumentStore(legacyPath, 16 * 1024 * 1024))
        using (var metastore = OpenMetastore())
            migrate.Invoke(null, [source, metastore]);

        using var reopened = OpenMetastore();
        using var session = reopened.BeginSession();
        var documents = session.UnsafeEnumerate<object>().ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Contains("\"Username\":\"admin\"", documents["user-admin"]);
        Assert.Contains("\"Title\":\"Errors\"", documents["signal-errors"]);
        Assert.True(session.TryLoad<MigrationState>("migration-state", out var state));
        // ToUniversalTime makes the comparison independent of the DateTime kind that
        // deserialization produces.
        Assert.Equal(new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc), state.AppliedMigrations["Create the Administrator account"].ToUniversalTime());
    }

    /// <summary>
    /// A metastore that already holds a document keeps it at start, and the ESENT file beside it is
    /// left alone. A fresh layout with only the ESENT file makes ConstructDocumentStore attempt the
    /// import, which here fails with Win32Exception when it starts the defragmentation tool.
    /// </summary>
    [Fact]
    public void AtStartAnOlderEsentStoreIsMigratedOnlyIntoAnEmptyMetastore()
    {
        Directory.CreateDirectory(DocumentsPath);
        // Only the file's presence matters here; the start must leave the non-empty metastore as
        // it is.
        File.WriteAllBytes(Path.Combine(DocumentsPath, "default.draritro"), [0]);
        using (var metastore = OpenMetastore())
        using (var session = metastore.BeginSession())
            session.Import("user-admin", """{"Id":"user-admin"}""");

        // The node builds its metastore this way at start.
        using (var started = SeqNode.ConstructDocumentStore(new StorageLayout(_root), new SeqConfig()))
        using (var session = started.BeginSession())
            Assert.Equal("user-admin", Assert.Single(session.UnsafeEnumerate<object>()).Key);

        // esentutl, which defragments the ESENT file before it is read, is a Windows tool.
        var fresh = new StorageLayout(Path.Combine(_root, "Fresh"));
        Directory.CreateDirectory(fresh.DocumentsPath);
        File.WriteAllBytes(Path.Combine(fresh.DocumentsPath, "default.draritro"), [0]);
        Assert.Throws<Win32Exception>(() => SeqNode.ConstructDocumentStore(fresh, new SeqConfig()));
    }
}
