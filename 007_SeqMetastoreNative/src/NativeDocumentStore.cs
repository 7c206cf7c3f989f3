/*
 * Opens a standalone store at a path, makes sure the document collection exists, and loads every
 * stored document into an immutable RecordCache held in a volatile field. Sessions read that
 * snapshot without locking. A write transaction takes the monitor lock through EnterWriteLock,
 * builds a changed copy, publishes it through Update, and releases the lock through ExitWriteLock,
 * so only one writer runs at a time. Migrations run in order, each in its own transaction that
 * also stores the updated migration state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Flare;
using Seq.Metastore.Migration;
using Seq.Metastore.Serialization;
using Serilog;
using Serilog.Events;

namespace Seq.Metastore.Native;

public sealed class NativeDocumentStore : DocumentStore, ISharedDocumentStoreCache
{
    internal const string DocumentCollectionName = "metastore";

    readonly object _writeLock = new object();
    readonly Store _store;
    readonly Serilog.ILogger _log;
    /// <summary>
    /// Incremented under the write lock; each transaction receives the value from before the
    /// increment as its id.
    /// </summary>
    int _writeTransactionCounter;
    /// <summary>
    /// Replaced whole, never mutated, so readers always see one consistent snapshot.
    /// </summary>
    volatile RecordCache _recordCache;

    public NativeDocumentStore(string path)
    {
        if (path == null)
            throw new ArgumentNullException(nameof(path));

        _log = Log.ForContext<NativeDocumentStore>();

        var fullPath = Path.GetFullPath(path);

        _log.Information("Opening metastore {MetastorePath}", fullPath);

        // Ensure the parent directory exists before opening the store
        var parentDir = Path.GetDirectoryName(fullPath);
        // Only a missing parent directory is created, and a failure is rethrown as an IOException
        // naming the directory.
        if (parentDir != null && !Directory.Exists(parentDir))
        {
            _log.Debug("{DocumentsDirectory} doesn't exist, creating", parentDir);
            try
            {
                Directory.CreateDirectory(parentDir);
            }
            catch (Exception dirEx)
            {
                throw new IOException("Unable to create directory " + parentDir + ".", dirEx);
            }
        }

        // The query thread pool and the concurrent query limit are both set to 1.
        _store = Store.OpenStandalone(path, new StoreLimits
        {
            QueryThreadPoolSize = 1,
            ConcurrentQueryLimit = 1
        });

        // Execute the procedure to create the collection
        using (var cancellation = NativeCancellationToken.Create())
        using (var cursor = _store.BeginQuery($"exec sp_create_document_collection('{DocumentCollectionName}')", cancellation))
        {
            CursorResult result;
            do
            {
                // The cursor is read until no rows remain, so the procedure runs to completion
                // before the using blocks dispose it.
                result = cursor.TryMoveNext();
            } while (result.HasRow);
        }

        // Every document is loaded before the constructor returns, so the cache must exist before
        // any session can be created.
        _recordCache = PopulateRecordCache(_store);
    }

    public override void Migrate(MigrationList migrations)
    {
        _log.Debug("Checking metastore schema");

        // Always do this, the resulting migration state will be cached so it doesn't have a
        // performance penalty past startup.
        var ms = ExportMigrationState();

        // No applied migrations means a new store: its individual migration lines are logged at
        // Debug, and one Information line announces the initialization.
        var stateLevel = ms.AppliedMigrations.Count == 0 ? LogEventLevel.Debug : LogEventLevel.Information;
        if (stateLevel == LogEventLevel.Debug)
            _log.Information("Initializing a new metastore");

        // Migrations already recorded in the state are skipped, and the rest run in ascending
        // Order.
        var orderedMigrations = migrations.Select(m => (Key: MigrationState.GetMigrationKey(m.Metadata), m.Metadata.Name, m.Metadata.Order, Migration: m))
            .Where(m => !ms.AppliedMigrations.ContainsKey(m.Key))
            .OrderBy(m => m.Order);

        // The query is materialized first, so the state that each iteration changes cannot affect
        // which migrations are selected.
        foreach (var migration in orderedMigrations.ToArray())
        {
            _log.Write(stateLevel, "Applying migration {MigrationName}", migration.Name);
            using (var session = BeginSession())
            {
                using var transaction = session.BeginTransaction();

                migration.Migration.Value.Apply(session);
                ms.AppliedMigrations.Add(migration.Key, DateTime.UtcNow);
                // The state is stored in the same transaction as the migration, so a migration and
                // its record commit together or not at all.
                session.Store(ms);

                transaction.Commit();
            }
        }

        _log.Debug("All migrations complete");
    }

    public override NativeDocumentSession BeginSession()
    {
        return new NativeDocumentSession(_store, this);
    }

    public override void Dispose()
    {
        _log.Information("Closing metastore");
        _store.Dispose();
    }

    public override MigrationState ExportMigrationState()
    {
        using var session = BeginSession();

        // A store that has no saved state yields a new, empty MigrationState.
        if (session.TryLoad<MigrationState>("migration-state", out var state))
            return state;

        return new MigrationState();
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        if (migrationState == null)
            throw new ArgumentNullException(nameof(migrationState));

        using var session = BeginSession();

        // The session has no open transaction, so Store commits at once through its own
        // transaction.
        session.Store(migrationState);
    }

    RecordCache ISharedDocumentStoreCache.Current => _recordCache;

    int ISharedDocumentStoreCache.EnterWriteLock()
    {
        Monitor.Enter(_writeLock);

        Interlocked.MemoryBarrierProcessWide();

        var id = _writeTransactionCounter;
        // Example: the first transaction gets id 0 and the counter becomes 1; the 52nd gets id 51.
        _writeTransactionCounter++;

        return id;
    }

    void ISharedDocumentStoreCache.Update(RecordCache updated)
    {
        // Publishing is allowed only while the lock is held, so no two writers can replace the
        // snapshot concurrently.
        if (!Monitor.IsEntered(_writeLock))
            throw new InvalidOperationException("Cache is being updated without holding write lock.");

        _recordCache = updated;
    }

    void ISharedDocumentStoreCache.ExitWriteLock()
    {
        Interlocked.MemoryBarrierProcessWide();

        Monitor.Exit(_writeLock);
    }

    /// <summary>
    /// Rebuilds the cache from every stored record.
    /// </summary>
    static RecordCache PopulateRecordCache(Store store)
    {
        var cache = new RecordCache().ToBuilder();

        Row row = default;
        ReadOnlySpan<byte> timestampColumn = default;
        ReadOnlySpan<byte> sequenceColumn = default;
        ReadOnlySpan<byte> documentColumn = default;

        using (var cancellation = NativeCancellationToken.Create())
        using (var cursor = store.BeginQuery($"select timestamp(id()), sequence(id()), this() from {DocumentCollectionName}", cancellation))
        {
            var result = cursor.TryMoveNext();
            while (!result.IsDone)
            {
                result.GetRow(out row);

                // The three columns are read in the order the query selects them: timestamp,
                // sequence, then the document.
                row.TryGetColumn(out timestampColumn);
                row.TryGetColumn(out sequenceColumn);
                row.TryGetColumn(out documentColumn);

                // The record key is rebuilt from the timestamp and sequence numbers, which the
                // query returns as ASCII digit text.
                var key = new Key(UInt64FromDigits(timestampColumn), UInt64FromDigits(sequenceColumn));

                var json = DocumentEncoding.Decode(documentColumn);

                var document = DocumentSerializer.Deserialize<IdentifiableDocument>(json);
                if (document.Id == null)
                    throw new InvalidDataException("The stored document does not contain an Id property.");

                // A stored document without an Id, or with an Id already seen, throws and stops
                // the store from opening.
                if (cache.TryGetDocument(document.Id, out _))
                    throw new InvalidDataException("A duplicate document id was detected.");

                cache.Map(document.Id, key, json);

                result = cursor.TryMoveNext();
            }

            return cache.ToImmutable();
        }
    }

    /// <summary>
    /// Parses unsigned decimal text from its ASCII digits; an empty span yields 0.
    /// </summary>
    static ulong UInt64FromDigits(ReadOnlySpan<byte> digits)
    {
        ulong res = 0;
        foreach (var digit in digits)
        {
            if (digit is < 48 or > 57) // not ascii digit
                throw new Exception("The input is not a valid string of ASCII digits.");

            res *= 10;
            // Example: "407" gives 0*10+4=4, then 4*10+0=40, then 40*10+7=407.
            res += (ulong)(digit - 48);
        }

        return res;
    }
}
