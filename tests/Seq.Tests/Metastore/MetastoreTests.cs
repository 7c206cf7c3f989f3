/*
 * Runs the same document store scenarios against the native file store and the PostgreSQL store:
 * storing, loading, listing and removing documents, refusing stale versions, and running each
 * migration once. The Open helpers create a new store instance over the same file or schema on
 * each call, so reopening shows what persisted. A separate test wraps the PostgreSQL store in a
 * caching session and checks that writes reach the inner store until the given token is cancelled.
 * Dispose deletes the temporary folder and, when a connection string is set, the schema.
 */
using Seq.Metastore;
using Seq.Metastore.Caching;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Seq.Metastore.Native;
using Seq.Metastore.Postgres;
using Seq.Tests.DocumentStore;
using Xunit;

namespace Seq.Tests.Metastore;

public class MetastoreTests : IDisposable
{
    /// <summary>
    /// Unversioned document type, used for the plain store, load, list and remove checks.
    /// </summary>
    public class Note : IIdentifiable
    {
        public string? Id { get; set; }
        public string? Text { get; set; }
    }

    /// <summary>
    /// Versioned document: each Store raises Version by one, and a store or remove that carries an
    /// older Version throws DocumentConflictException, as StaleVersionIsRefused shows.
    /// </summary>
    public class Account : IIdentifiable, IVersionedDocument
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// With RelaxedVersioning, a store carrying an older Version overwrites instead of throwing,
    /// and the version still advances.
    /// </summary>
    [MetastoreDocument(RelaxedVersioning = true)]
    public class Board : IIdentifiable, IVersionedDocument
    {
        public string? Id { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Counts Apply calls, so the migration test can show that a second Migrate skips a migration
    /// that is already applied.
    /// </summary>
    class CountingMigration : IMigration
    {
        public int Runs { get; private set; }

        public void Apply(DocumentSession session)
        {
            Runs++;
            session.Store(new Note { Id = "note-m", Text = "from migration" });
        }
    }

    readonly TemporarySchema _schema = new();
    /// <summary>
    /// A unique folder per test instance, so native stores of different tests do not share a file.
    /// </summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), "seq-tests-" + Guid.NewGuid().ToString("n"));

    public void Dispose()
    {
        if (Directory.Exists(_path))
            Directory.Delete(_path, true);
        if (PostgresFactAttribute.ConnectionString != null)
            _schema.Dispose();
    }

    Seq.Metastore.DocumentStore OpenNative() => new NativeDocumentStore(Path.Combine(_path, "metastore.flare"));

    Seq.Metastore.DocumentStore OpenPostgres() => new PostgresDocumentStore(PostgresFactAttribute.ConnectionString!, _schema.Name);

    /// <summary>
    /// Uses two store instances from the same factory. The first session writes and removes
    /// documents, and the second checks that only note "first" and account-1 persisted.
    /// </summary>
    static void StoresLoadsListsAndDeletes(Func<Seq.Metastore.DocumentStore> open)
    {
        using (var store = open())
        using (var session = store.BeginSession())
        {
            var note = new Note { Id = session.NewId<Note>(), Text = "first" };
            session.Store(note);
            session.Store(new Note { Id = "note-2", Text = "second" });
            session.Store(new Account { Id = "account-1", Name = "a" });

            Assert.Equal("first", session.Load<Note>(note.Id)!.Text);
            Assert.Null(session.Load<Note>("note-missing"));
            Assert.Equal(new[] { "first", "second" }, session.LoadAll<Note>().Select(n => n.Text!).Order());
            Assert.Equal(["account-1"], session.UnsafeEnumerate<Account>().Select(kvp => kvp.Key));

            Assert.True(session.Remove<Note>("note-2"));
            // A second Remove of the same id returns false because the document is already gone.
            Assert.False(session.Remove<Note>("note-2"));
        }

        using (var store = open())
        using (var session = store.BeginSession())
        {
            Assert.Equal(["first"], session.LoadAll<Note>().Select(n => n.Text!));
            // UnsafeEnumerate<object> yields documents of every type, so the note and the account
            // give 2.
            Assert.Equal(2, session.UnsafeEnumerate<object>().Count());
        }
    }

    /// <summary>
    /// Storing a new account sets Version 1, and both loads then see 1. Storing current raises it
    /// to 2, so stale, still at 1, is refused on store and on remove, and the stored name stays b.
    /// For the relaxed Board: the first store gives 1, staleBoard is loaded at 1, storing board
    /// again gives 2, and storing staleBoard at 1 is accepted, ending at 3.
    /// </summary>
    static void StaleVersionIsRefused(Func<Seq.Metastore.DocumentStore> open)
    {
        using var store = open();
        using var session = store.BeginSession();

        var account = new Account { Id = "account-1", Name = "a" };
        session.Store(account);
        Assert.Equal(1, account.Version);

        var stale = session.Load<Account>("account-1")!;
        var current = session.Load<Account>("account-1")!;
        current.Name = "b";
        session.Store(current);
        Assert.Equal(2, current.Version);

        stale.Name = "c";
        Assert.Throws<DocumentConflictException>(() => session.Store(stale));
        Assert.Throws<DocumentConflictException>(() => session.Remove(stale));
        Assert.Equal("b", session.Load<Account>("account-1")!.Name);

        Assert.True(session.Remove(current));

        var board = new Board { Id = "board-1" };
        session.Store(board);
        var staleBoard = session.Load<Board>("board-1")!;
        session.Store(board);
        session.Store(staleBoard);
        Assert.Equal(3, session.Load<Board>("board-1")!.Version);
    }

    /// <summary>
    /// The same migration list is applied through two store instances. The second Migrate finds the
    /// migration recorded by name in the migration state and skips it, so Runs stays 1 and the note
    /// it wrote persists.
    /// </summary>
    static void MigrationsRunOnceEach(Func<Seq.Metastore.DocumentStore> open)
    {
        var migration = new CountingMigration();
        var migrations = new MigrationList([new Lazy<IMigration, MigrationMetadata>(() => migration, new MigrationMetadata { Order = 1, Name = "Create a note" })]);

        using (var store = open())
            store.Migrate(migrations);
        using (var store = open())
        {
            store.Migrate(migrations);

            Assert.Equal(1, migration.Runs);
            Assert.Equal(["Create a note"], store.ExportMigrationState().AppliedMigrations.Keys);
            using var session = store.BeginSession();
            Assert.Equal("from migration", session.Load<Note>("note-m")!.Text);
        }
    }

    /// <summary>
    /// The first caching session writes through to the store, so a plain inner session later sees
    /// only note-2 and account-1 at version 2. Once the token is cancelled, a new session over the
    /// same cache throws OperationCanceledException on Store, and the note is not found afterwards.
    /// </summary>
    [PostgresFact]
    public void CachingSessionWritesThroughUntilWritesAreDisabled()
    {
        using var store = OpenPostgres();
        var cache = new UnboundedDocumentCache();
        using var disableWrites = new CancellationTokenSource();

        using (var session = new CachingDocumentSession(store, cache, disableWrites.Token))
        {
            session.Store(new Note { Id = "note-1", Text = "cached" });
            session.Store(new Account { Id = "account-1", Name = "a" });
            var stale = session.Load<Account>("account-1")!;
            session.Store(session.Load<Account>("account-1")!);
            // stale still carries version 1 while the store now holds version 2.
            Assert.Throws<DocumentConflictException>(() => session.Store(stale));
            Assert.True(session.Remove<Note>("note-1"));
            session.Store(new Note { Id = "note-2", Text = "kept" });
            Assert.Equal(["kept"], session.LoadAll<Note>().Select(n => n.Text!));
        }

        using (var inner = store.BeginSession())
        {
            Assert.Equal(["kept"], inner.LoadAll<Note>().Select(n => n.Text!));
            Assert.Equal(2, inner.Load<Account>("account-1")!.Version);
        }

        // Cancelling the token disables writes only for sessions created with it from here on.
        disableWrites.Cancel();
        using (var session = new CachingDocumentSession(store, cache, disableWrites.Token))
        {
            Assert.Throws<OperationCanceledException>(() => session.Store(new Note { Id = "note-3" }));
            Assert.Null(session.Load<Note>("note-3"));
        }
    }

    /// <summary>
    /// Native cases need only a temporary folder and use Fact; the PostgreSQL cases below use
    /// PostgresFact.
    /// </summary>
    [Fact]
    public void NativeStoresLoadsListsAndDeletes() => StoresLoadsListsAndDeletes(OpenNative);

    [Fact]
    public void NativeStaleVersionIsRefused() => StaleVersionIsRefused(OpenNative);

    [Fact]
    public void NativeMigrationsRunOnceEach() => MigrationsRunOnceEach(OpenNative);

    [PostgresFact]
    public void PostgresStoresLoadsListsAndDeletes() => StoresLoadsListsAndDeletes(OpenPostgres);

    [PostgresFact]
    public void PostgresStaleVersionIsRefused() => StaleVersionIsRefused(OpenPostgres);

    [PostgresFact]
    public void PostgresMigrationsRunOnceEach() => MigrationsRunOnceEach(OpenPostgres);
}
