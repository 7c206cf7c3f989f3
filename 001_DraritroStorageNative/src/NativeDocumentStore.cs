/*
 * Opens a Flare store at a file path, makes sure the metastore document collection exists, and
 * loads every stored document into an immutable RecordCache. The sessions it hands out read that
 * snapshot. Through ISharedDocumentStoreCache they also take the single write lock and publish a
 * new snapshot on commit. Migrate applies pending migrations in order, each in its own transaction
 * that also records the migration in the migration state document. Loading fails if a document has
 * no Id or if an Id appears twice.
 */
using Flare;
using Draritro.Migration;
using Draritro.Serialization;
using Serilog;
using Serilog.Events;

namespace Draritro.Storage.Native;

public sealed class NativeDocumentStore : DocumentStore, ISharedDocumentStoreCache
{
    internal const string DocumentCollectionName = "metastore";

    private readonly Store _store;
    private readonly ILogger _log;

    /// <summary>
    /// Volatile so that readers not holding the lock see the latest published snapshot.
    /// </summary>
    private volatile RecordCache? _recordCache;
    private readonly object _writeLock = new();
    /// <summary>
    /// Counts the write transactions begun. It is read and incremented only while _writeLock is
    /// held.
    /// </summary>
    private int _writeTransactionCounter;

    public NativeDocumentStore(string path)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        _log = Log.ForContext<NativeDocumentStore>();

        var fullPath = Path.GetFullPath(path);
        _log.Information("Opening metastore {MetastorePath}", fullPath);

        var directory = Path.GetDirectoryName(fullPath);
        // Only the parent directory is created. Any failure to create it is wrapped in an
        // IOException.
        if (directory is not null && !Directory.Exists(directory))
        {
            _log.Debug("{DocumentsDirectory} doesn't exist, creating", directory);

            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (Exception ex)
            {
                throw new IOException($"Unable to create directory {directory}.", ex);
            }
        }

        _store = Store.OpenStandalone(path);

        {
            using var cancel = NativeCancellationToken.Create();
            using var cursor = _store.BeginQuery(
                """
                exec sp_create_document_collection('metastore')
                """,
                cancel);

            // Reads the cursor until no row remains, before the cache is loaded.
            while (cursor.TryMoveNext() is { HasRow: true })
            {
            }

            _recordCache = PopulateRecordCache(_store);
        }
    }

    public override void Migrate(MigrationList migrations)
    {
        _log.Debug("Checking metastore schema");
        var ms = ExportMigrationState();

        // A store with no applied migrations counts as new. Its per-migration lines drop to Debug,
        // and a single Information line announces the initialization.
        var level = ms.AppliedMigrations.Count == 0 ? LogEventLevel.Debug : LogEventLevel.Information;
        if (level == LogEventLevel.Debug)
        {
            _log.Information("Initializing a new metastore");
        }

        // A migration is pending when its key is not in AppliedMigrations, and pending ones run in
        // ascending Order. ToArray fixes the list before any state changes.
        foreach (var kvp in migrations
                     .Select(m => (MigrationState.GetMigrationKey(m.Metadata), m.Metadata.Name, m.Metadata.Order, m))
                     .Where(m => !ms.AppliedMigrations.ContainsKey(m.Item1))
                     .OrderBy(m => m.Order)
                     .ToArray())
        {
            _log.Write(level, "Applying migration {MigrationName}", kvp.Name);
            using var session = BeginSession();
            // The migration's writes, the updated state and the commit share one transaction. A
            // migration that throws before Commit is therefore not recorded.
            using var writeTransaction = session.BeginTransaction();

            kvp.m.Value.Apply(session);

            ms.AppliedMigrations.Add(kvp.Item1, DateTime.UtcNow);
            session.Store(ms);
            writeTransaction.Commit();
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
        // A missing migration-state document yields an empty state, which Migrate treats as a new
        // store.
        return session.TryLoad<MigrationState>("migration-state", out var ms) ? ms : new MigrationState();
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        if (migrationState is null)
        {
            throw new ArgumentNullException(nameof(migrationState));
        }

        using var session = BeginSession();
        // There is no explicit transaction here, so Store commits at once through a one-shot
        // transaction.
        session.Store(migrationState);
    }

    RecordCache ISharedDocumentStoreCache.Current => _recordCache!;

    /// <summary>
    /// Holds the Monitor until ExitWriteLock is called on the same thread. Returns the count before
    /// incrementing it, so the first transaction gets 0.
    /// </summary>
    int ISharedDocumentStoreCache.EnterWriteLock()
    {
        System.Threading.Monitor.Enter(_writeLock);
        Interlocked.MemoryBarrierProcessWide();
        return _writeTransactionCounter++;
    }

    void ISharedDocumentStoreCache.Update(RecordCache updated)
    {
        // Monitor.IsEntered checks the calling thread, so only the thread that holds the lock can
        // publish a snapshot.
        if (!System.Threading.Monitor.IsEntered(_writeLock))
        {
            throw new InvalidOperationException("Cache is being updated without holding write lock.");
        }

        _recordCache = updated;
    }

    void ISharedDocumentStoreCache.ExitWriteLock()
    {
        Interlocked.MemoryBarrierProcessWide();
        System.Threading.Monitor.Exit(_writeLock);
    }

    private static RecordCache PopulateRecordCache(
        Store store)
    {
        var builder = new RecordCache().ToBuilder();

        {
            using var cancel = NativeCancellationToken.Create();
            using var cursor = store.BeginQuery(
                """
                select timestamp(id()), sequence(id()), this() from metastore
                """,
                cancel);

            var res = cursor.TryMoveNext();

            while (!res.IsDone)
            {
                // Columns are read in the order the query lists them: timestamp digits, then
                // sequence digits, then the JSON bytes.
                res.GetRow(out var row);
                row.TryGetColumn(out ReadOnlySpan<byte> tsDigits);
                row.TryGetColumn(out ReadOnlySpan<byte> sequenceDigits);
                row.TryGetColumn(out ReadOnlySpan<byte> document);

                var recordId = new Key(UInt64FromDigits(tsDigits), UInt64FromDigits(sequenceDigits));
                var json = DocumentEncoding.Decode(document);
                var id = DraritroSerializer.Deserialize<IdentifiableDocument>(json);

                if (id.Id == null)
                {
                    throw new InvalidDataException(
                        "The stored document does not contain an Id property.");
                }

                // Checking the builder before Map catches a second row with the same Id, which Map
                // would otherwise silently overwrite.
                if (builder.TryGetDocument(id.Id, out _))
                {
                    throw new InvalidDataException(
                        "A duplicate document id was detected.");
                }

                builder.Map(id.Id, recordId, json);
                res = cursor.TryMoveNext();
            }

            return builder.ToImmutable();
        }
    }

    /// <summary>
    /// Parses unsigned ASCII decimal. For "407" the result goes 0→4→40→407. Empty input gives 0,
    /// and any non-digit byte throws. Values beyond the ulong range wrap, because the arithmetic is
    /// unchecked.
    /// </summary>
    private static ulong UInt64FromDigits(ReadOnlySpan<byte> digits)
    {
        ulong result = 0;

        foreach (var digit in digits)
        {
            if (digit is < (byte)'0' or > (byte)'9')
            {
                throw new Exception("The input is not a valid string of ASCII digits.");
            }

            result *= 10;
            result += (ulong)(digit - '0');
        }

        return result;
    }
}
