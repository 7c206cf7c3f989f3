/*
 * Wraps another document store and keeps every document it holds in an in-memory cache. The cache
 * is filled when the wrapper is built and refilled after each migration run or migration-state
 * import, each inside one cache write. Sessions receive both the inner store and the shared cache.
 * Exporting migration state, the import capability and disposal go straight to the inner store.
 */
using Draritro.Migration;
using System;
using System.Threading;

namespace Draritro.Caching
{
    /// <summary>
    /// Holds every document of the inner store in memory, filled when opened and again after each
    /// change made outside its sessions.
    /// </summary>
    public sealed class CachingDocumentStore : DocumentStore
    {
        private readonly DocumentStore _inner;
        private readonly UnboundedDocumentCache _cache = new UnboundedDocumentCache();

        public CachingDocumentStore(DocumentStore inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // The change is empty, so building the store only loads the documents already in the
            // inner store.
            Populate(() => { });
        }

        public override void Migrate(MigrationList migrations)
        {
            Populate(() => _inner.Migrate(migrations));
        }

        public override DocumentSession BeginSession()
        {
            return new CachingDocumentSession(_inner, _cache, CancellationToken.None);
        }

        public override MigrationState ExportMigrationState()
        {
            return _inner.ExportMigrationState();
        }

        public override bool CanImportMigrationState => _inner.CanImportMigrationState;

        public override void ImportMigrationState(MigrationState migrationState)
        {
            Populate(() => _inner.ImportMigrationState(migrationState));
        }

        public override void Dispose()
        {
            _inner.Dispose();
        }

        private void Populate(Action change)
        {
            _cache.BeginWrite();
            try
            {
                // The change runs first so that the reload below reads the changed documents.
                change();
                _cache.Clear();
                using var session = _inner.BeginSession();
                // Raw id and JSON pairs go into the cache unchanged, with no deserialization.
                foreach (var (id, json) in session.UnsafeEnumerate<object>())
                    _cache.Set(id, json);
            }
            finally
            {
                // The write ends even when the change or the reload throws.
                _cache.EndWrite();
            }
        }
    }
}
