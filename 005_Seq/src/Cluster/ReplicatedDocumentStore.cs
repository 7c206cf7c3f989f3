/*
 * Wraps an inner document store so that a cluster node's metadata is writable only while the node
 * leads. On a leader, sessions are caching sessions over an in-memory cache that Populate fills
 * from every document in the inner store. On a follower, sessions are read-only wrappers over the
 * inner store, and migrations are skipped. OnPromoted and OnDemoted change this behavior at
 * runtime. _sync guards the follower flag together with the migrate-and-populate steps.
 */
using System;
using System.Threading;
using Draritro;
using Draritro.Caching;
using Draritro.Migration;
using Serilog;

namespace Seq.Cluster;

class ReplicatedDocumentStore : DocumentStore, INodeStateListener
{
    readonly DocumentStore _inner;
    readonly MigrationList _migrations;
    readonly UnboundedDocumentCache _cache = new();
    /// <summary>
    /// Its token is passed to each caching session; OnDemoted cancels it to make the store
    /// read-only.
    /// </summary>
    readonly CancellationTokenSource _disableWrites = new();
    readonly object _sync = new();

    bool _isFollower;

    public ReplicatedDocumentStore(DocumentStore inner, bool isFollower, MigrationList migrations)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _isFollower = isFollower;
        _migrations = migrations ?? throw new ArgumentNullException(nameof(migrations));

        // A leader needs the cache filled before its first session; a follower fills it only when
        // it is promoted.
        if (!isFollower)
            Populate();
    }

    public override void Migrate(MigrationList migrations)
    {
        lock (_sync)
        {
            if (_isFollower)
            {
                Log.Information("Skipping metadata migration on follower node");
                return;
            }

            // BeginWrite and EndWrite bracket migration and repopulation, and the finally block
            // makes EndWrite run even when migration throws.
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

    public override MigrationState ExportMigrationState()
    {
        return _inner.ExportMigrationState();
    }

    public override bool CanImportMigrationState
    {
        get
        {
            lock (_sync)
            {
                // This getter throws on a follower instead of returning false, so callers learn of
                // the role rather than seeing a plain refusal.
                if (_isFollower)
                    throw new InvalidOperationException("Migration state cannot be imported into a follower node.");

                return _inner.CanImportMigrationState;
            }
        }
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        lock (_sync)
        {
            if (_isFollower)
                throw new InvalidOperationException("Migration state cannot be imported into a follower node.");

            _inner.ImportMigrationState(migrationState);
        }
    }

    public override DocumentSession BeginSession()
    {
        // The flag is read under the lock but the session is created outside it, so a role change
        // just after the read affects only later sessions.
        bool isFollower;
        lock (_sync)
        {
            isFollower = _isFollower;
        }

        return isFollower ? new ReadOnlyDocumentSession(_inner.BeginSession()) : new CachingDocumentSession(_inner, _cache, _disableWrites.Token);
    }

    public override void Dispose()
    {
        _inner.Dispose();
        _disableWrites.Dispose();
    }

    public void OnPromoted()
    {
        lock (_sync)
        {
            // Promotion of a node that already leads is a no-op, so it is never migrated or
            // repopulated twice.
            if (!_isFollower) return;

            _isFollower = false;

            Log.Information("Populating local metadata store on promotion");
            _cache.BeginWrite();
            try
            {
                // Uses the migration list from the constructor, because a follower skipped Migrate
                // and its inner store may lack those migrations.
                _inner.Migrate(_migrations);
                Populate();
            }
            finally
            {
                _cache.EndWrite();
            }
        }
    }

    public void OnDemoted()
    {
        lock (_sync)
        {
            Log.Information("Making the metadata store read-only");
            _disableWrites.Cancel();
        }
    }

    void Populate()
    {
        // Clearing first drops entries for documents that are no longer in the inner store; each
        // enumerated key and value is then set in the cache.
        _cache.Clear();
        using var session = _inner.BeginSession();
        foreach (var (key, value) in session.UnsafeEnumerate<object>())
            _cache.Set(key, value);
    }
}
