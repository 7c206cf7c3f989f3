/*
 * Switches a node's metadata store between a read-only follower role and a writable leader role.
 * The role flag, the current write-disabling token and the in-memory cache are guarded by one
 * lock. A session takes a snapshot of the role when it is opened. A follower gets a
 * ReadOnlyDocumentSession over the inner store, and the leader gets a CachingDocumentSession
 * backed by the shared cache and the current token. Promotion migrates the store and reloads the
 * cache, and demotion cancels the token.
 */
using System;
using System.Threading;
using Seq.Metastore;
using Seq.Metastore.Caching;
using Seq.Metastore.Migration;
using Seq.Util;
using Serilog;

namespace Seq.Cluster.Documents;

/// <summary>
/// A DocumentStore which wraps an inner DocumentStore but:
///   - maintains a read-only flag, using it to cancel transactions at commit time when writes are disabled.
///   - loads the entire database into memory on promotion
/// </summary>
sealed class ReplicatedDocumentStore(DocumentStore inner, MigrationList migrations) : DocumentStore
{
    readonly DocumentStore _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    readonly MigrationList _migrations = migrations ?? throw new ArgumentNullException(nameof(migrations));
    /// <summary>
    /// This is non-null exactly while _isReadOnly is false, because both are changed together under
    /// _sync.
    /// </summary>
    CancellationTokenSource? _disableWrites;
    readonly UnboundedDocumentCache _cache = new();
    readonly object _sync = new();
    /// <summary>
    /// Nodes start as followers, so EnableWrites must run before any writable session or migration.
    /// </summary>
    bool _isReadOnly = true;

    // Migrations are only ever performed on the leader node, and always load the store into memory afterwards.
    public override void Migrate(MigrationList migrations)
    {
        lock (_sync)
        {
            // A follower returns after only a log entry, so callers need not check the role before
            // migrating.
            if (_isReadOnly)
            {
                Log.Information("Skipping metadata migration on read-only node");
                return;
            }

            // The cache stays in its write section from before the migration until the reload
            // finishes, and EndWrite still runs if either step throws.
            _cache.BeginWrite();
            try
            {
                _inner.Migrate(migrations);
                Populate();
            }
            finally
            {
                _cache.EndWrite();
            }
        }
    }
    
    public override MigrationState ExportMigrationState() => _inner.ExportMigrationState();

    public override bool CanImportMigrationState
    {
        get
        {
            lock (_sync)
            {
                // A follower throws here instead of returning false, so asking a follower is
                // treated as a caller error.
                if (_isReadOnly)
                    throw new InvalidOperationException("Migration state cannot be imported into a follower node.");
                
                return _inner.CanImportMigrationState;
            }
        }
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        lock (_sync)
        {
            if (_isReadOnly)
                throw new InvalidOperationException("Migration state cannot be imported into a follower node.");
            
            _inner.ImportMigrationState(migrationState);
        }
    }

    public override DocumentSession BeginSession()
    {
        // A snapshot is necessary. We mustn't change our mind on this upon promotion
        bool isReadOnly;
        CancellationTokenSource? disableWrites;
        lock (_sync)
        {
            isReadOnly = _isReadOnly;
            disableWrites = _disableWrites;
        }
        
        if (!isReadOnly)
        {
            // The ! holds because the same locked read saw the leader role, which always comes
            // with a token. A later DisableWrites cancels this token for sessions already handed
            // out.
            return new CachingDocumentSession(_inner, _cache, disableWrites!.Token);
        }

        return new ReadOnlyDocumentSession(_inner.BeginSession());
    }

    public override void Dispose()
    {
        Disposer.TryDispose(_inner);
        Disposer.TryDispose(_disableWrites);
    }

    public void EnableWrites()
    {
        lock (_sync)
        {
            // A repeated promotion returns early and keeps the existing token and cache.
            if (!_isReadOnly)
                return;

            _isReadOnly = false;
            _disableWrites = new CancellationTokenSource();
            Log.Information("Populating local metadata store on promotion");
            _cache.BeginWrite();
            try
            {
                _inner.Migrate(_migrations);
                Populate();
            }
            finally
            {
                _cache.EndWrite();
            }
        }
    }

    public void DisableWrites()
    {
        lock (_sync)
        {
            if (_isReadOnly)
                return;

            Log.Information("Making the metadata store read-only");
            // All leader sessions opened since the last promotion hold this token. Nulling it
            // means the next promotion creates a new source.
            _disableWrites!.Cancel();
            _disableWrites = null;
            _isReadOnly = true;
        }
    }

    void Populate()
    {
        // The cache is cleared first so that keys gone from the inner store don't linger. It is
        // refilled with raw string key/value pairs, not deserialized documents.
        _cache.Clear();
        using var session = _inner.BeginSession();
        foreach (var (key, value) in session.UnsafeEnumerate<object>())
        {
            _cache.Set(key, value);
        }
    }
}
