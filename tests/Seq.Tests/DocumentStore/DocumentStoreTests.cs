/*
 * Runs one set of document-store checks against three backends: a files store, a native
 * single-file store, and a PostgreSQL store whose tests are skipped unless a connection string is
 * set. The shared helpers take a factory that opens the store again, so each check also shows that
 * data and migration state survive closing and reopening. Each test gets its own temporary
 * directory and, for PostgreSQL, its own schema, and Dispose removes both.
 */
using Draritro;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Storage.Files;
using Draritro.Storage.Postgres;
using Xunit;

namespace Seq.Tests.DocumentStore;

public class DocumentStoreTests : IDisposable
{
    public class Widget : IIdentifiable
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
    }

    public class Gadget : IIdentifiable
    {
        public string? Id { get; set; }
    }

    /// <summary>
    /// Wraps a delegate as a migration and counts how many times Apply runs, so tests can tell a
    /// skipped migration from a repeated one.
    /// </summary>
    class CountingMigration(Action<DocumentSession> apply) : IMigration
    {
        public int Runs { get; private set; }

        public void Apply(DocumentSession session)
        {
            Runs++;
            apply(session);
        }
    }

    readonly string _path = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));
    readonly TemporarySchema _schema = new();

    public void Dispose()
    {
        if (Directory.Exists(_path))
            Directory.Delete(_path, true);
        // The schema is dropped only when a connection string exists, because TemporarySchema has
        // to connect in order to drop it.
        if (PostgresFactAttribute.ConnectionString != null)
            _schema.Dispose();
    }

    /// <summary>
    /// Wraps each tuple as a lazily created migration carrying its order and name; the list keeps
    /// the tuples in the order they are given.
    /// </summary>
    static MigrationList Migrations(params (int Order, string Name, IMigration Migration)[] migrations)
    {
        return new MigrationList(migrations.Select(m =>
            new Lazy<IMigration, MigrationMetadata>(() => m.Migration, new MigrationMetadata { Order = m.Order, Name = m.Name })));
    }

    static void StoresLoadsQueriesAndDeletes(Func<Draritro.DocumentStore> open)
    {
        using (var store = open())
        using (var session = store.BeginSession())
        {
            var widget = new Widget { Id = session.NewId<Widget>(), Name = "first" };
            session.Store(widget);
            session.Store(new Widget { Id = "widget-2", Name = "second" });
            session.Store(new Gadget { Id = "gadget-1" });

            Assert.True(session.TryLoad<Widget>(widget.Id, out var loaded));
            Assert.Equal("first", loaded.Name);
            Assert.False(session.TryLoad<Widget>("widget-missing", out _));

            // The names are sorted before comparing, so the order in which LoadAll returns them
            // does not matter; widgets and gadgets are listed separately by type.
            Assert.Equal(new[] { "first", "second" }, session.LoadAll<Widget>().Select(w => w.Name!).Order());
            Assert.Equal(["gadget-1"], session.LoadAll<Gadget>().Select(g => g.Id!));

            // Remove reports whether a document was removed, so a second removal of the same id
            // returns false.
            Assert.True(session.Remove<Widget>("widget-2"));
            Assert.False(session.Remove<Widget>("widget-2"));
        }

        // A new store opened on the same location sees the removal and the surviving widget.
        using (var store = open())
        using (var session = store.BeginSession())
        {
            Assert.Equal(["first"], session.LoadAll<Widget>().Select(w => w.Name!));
            Assert.False(session.TryLoad<Widget>("widget-2", out _));
        }
    }

    static void MigrationsRunOnceEach(Func<Draritro.DocumentStore> open)
    {
        var order = new List<string>();
        var first = new CountingMigration(s => { order.Add("first"); s.Store(new Widget { Id = "widget-m", Name = "from migration" }); });
        var second = new CountingMigration(s => order.Add("second"));

        // The migrations are given out of order, yet they run by Order, so First runs before
        // Second, as the recorded order shows.
        using (var store = open())
            store.Migrate(Migrations((2, "Second", second), (1, "First", first)));

        using (var store = open())
        {
            // Migrating again on a reopened store runs neither migration, since both names are
            // recorded as applied; otherwise the order list would hold four entries.
            store.Migrate(Migrations((2, "Second", second), (1, "First", first)));

            Assert.Equal(["first", "second"], order);
            Assert.Equal(["First", "Second"], store.ExportMigrationState().AppliedMigrations.Keys.Order());
            using var session = store.BeginSession();
            Assert.True(session.TryLoad<Widget>("widget-m", out var migrated));
            Assert.Equal("from migration", migrated.Name);
        }
    }

    static void FailedMigrationIsNotRecorded(Func<Draritro.DocumentStore> open)
    {
        var failing = new CountingMigration(s =>
        {
            s.Store(new Widget { Id = "widget-f", Name = "partial" });
            throw new InvalidOperationException("The migration failed.");
        });

        using var store = open();
        // The migration throws after storing a widget, and it is attempted again on the second
        // call because the failure was not recorded.
        Assert.Throws<InvalidOperationException>(() => store.Migrate(Migrations((1, "Failing", failing))));
        Assert.Throws<InvalidOperationException>(() => store.Migrate(Migrations((1, "Failing", failing))));

        Assert.Equal(2, failing.Runs);
        Assert.Empty(store.ExportMigrationState().AppliedMigrations);
        using var session = store.BeginSession();
        // The widget stored before the throw is not visible, so the failed migration's writes are
        // not kept.
        Assert.False(session.TryLoad<Widget>("widget-f", out _));
    }

    Draritro.DocumentStore OpenFiles() => new FilesDocumentStore(_path);

    Draritro.DocumentStore OpenNative() => new Draritro.Storage.Native.NativeDocumentStore(Path.Combine(_path, "metastore.flare"));

    Draritro.DocumentStore OpenPostgres() => new PostgresDocumentStore(PostgresFactAttribute.ConnectionString!, _schema.Name);

    [Fact]
    public void FilesSessionStoresLoadsQueriesAndDeletes() => StoresLoadsQueriesAndDeletes(OpenFiles);

    [Fact]
    public void FilesStoreLoadsTheNewestOfSeveralLogs()
    {
        // Writes widget-1 twice and keeps a copy of the log from after the first write. It then
        // renames the current log to documents.2.log and restores the old copy as documents.1.log,
        // so on reopening the value must come from the higher-numbered log.
        var log = Path.Combine(_path, "documents.1.log");
        using (var store = OpenFiles())
        using (var session = store.BeginSession())
            session.Store(new Widget { Id = "widget-1", Name = "older" });
        var older = File.ReadAllBytes(log);
        using (var store = OpenFiles())
        using (var session = store.BeginSession())
            session.Store(new Widget { Id = "widget-1", Name = "newer" });
        File.Move(log, Path.Combine(_path, "documents.2.log"));
        File.WriteAllBytes(log, older);

        using (var store = OpenFiles())
        using (var session = store.BeginSession())
        {
            Assert.True(session.TryLoad<Widget>("widget-1", out var loaded));
            Assert.Equal("newer", loaded.Name);
        }
    }

    [Fact]
    public void FilesMigrationsRunOnceEach() => MigrationsRunOnceEach(OpenFiles);

    [Fact]
    public void FilesFailedMigrationIsNotRecorded() => FailedMigrationIsNotRecorded(OpenFiles);

    [Fact]
    public void NativeSessionStoresLoadsQueriesAndDeletes() => StoresLoadsQueriesAndDeletes(OpenNative);

    [Fact]
    public void NativeMigrationsRunOnceEach() => MigrationsRunOnceEach(OpenNative);

    [Fact]
    public void NativeFailedMigrationIsNotRecorded() => FailedMigrationIsNotRecorded(OpenNative);

    [PostgresFact]
    public void PostgresSessionStoresLoadsQueriesAndDeletes() => StoresLoadsQueriesAndDeletes(OpenPostgres);

    [PostgresFact]
    public void PostgresMigrationsRunOnceEach() => MigrationsRunOnceEach(OpenPostgres);

    [PostgresFact]
    public void PostgresFailedMigrationIsNotRecorded() => FailedMigrationIsNotRecorded(OpenPostgres);
}
