/*
 * Opens or creates a directory-backed document store whose documents live in one append-only log
 * named documents.N.log, hands out sessions over it, and runs schema migrations. Migration
 * progress is kept as an ordinary document under a fixed id and read through a session. It is
 * written inside the same transaction as each migration's changes, so a migration and its record
 * land in one frame.
 */
using System;
using System.IO;
using System.Linq;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Storage.Files.Store;
using Serilog;

namespace Draritro.Storage.Files
{
    public sealed class FilesDocumentStore : DocumentStore
    {
        private const string MigrationStateId = "migration-state";

        private readonly FileStore _files;

        private readonly ILogger _log = Log.ForContext<FilesDocumentStore>();

        public FilesDocumentStore(string basePath)
        {
            if (!Directory.Exists(basePath))
            {
                try
                {
                    Directory.CreateDirectory(basePath);
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unable to create directory {Directory}", basePath);
                    // A directory that cannot be created ends the process with exit code 1 instead
                    // of throwing to the caller.
                    Environment.Exit(1);
                }
            }

            _files = FileStore.Load("documents", basePath);
        }

        public override void Migrate(MigrationList migrations)
        {
            _log.Debug("Checking metastore schema");
            var ms = ExportMigrationState();

            // No applied migrations means a fresh store, so per-migration messages are logged at
            // Debug and only the single Information line below appears.
            var level = ms.AppliedMigrations.Count == 0
                        ? Serilog.Events.LogEventLevel.Debug
                        : Serilog.Events.LogEventLevel.Information;

            if (level == Serilog.Events.LogEventLevel.Debug)
            {
                _log.Information("Initializing a new metastore");
            }

            var notAppliedMigrations = migrations.Select(m => ( key:   MigrationState.GetMigrationKey(m.Metadata),
                                                                name:  m.Metadata.Name,
                                                                order: m.Metadata.Order, lazy: m
                                                              ))
                                                 .Where(m => !ms.AppliedMigrations.ContainsKey(m.key))
                                                 .OrderBy(m => m.order);

            // The pending list is built once, before AppliedMigrations is changed in the loop, and
            // is ordered by each migration's Order value.
            foreach (var migration in notAppliedMigrations.ToArray())
            {
                _log.Write(level, "Applying migration {MigrationName}", migration.name);
                using var transaction = new FilesDocumentTransaction(_files);
                // If Apply throws, the transaction is never committed and the key is not added, so
                // nothing from this migration is written while earlier ones stay committed.
                migration.lazy.Value.Apply(transaction);

                ms.AppliedMigrations.Add(migration.key, DateTime.UtcNow);

                transaction.Store(MigrationStateId, ms);
                transaction.Commit();
            }

            _log.Debug("All migrations complete");
        }

        public override MigrationState ExportMigrationState()
        {
            using var session = BeginSession();

            return session.TryLoad(MigrationStateId, out MigrationState ms) ? ms : new MigrationState();
        }

        public override void ImportMigrationState(MigrationState migrationState)
        {
            if (migrationState == null)
            {
                throw new ArgumentNullException(nameof(migrationState));
            }

            using var session = BeginSession();
            session.Store(MigrationStateId, migrationState);
        }

        public override DocumentSession BeginSession()
        {
            return new FilesDocumentSession(_files);
        }

        #region IDisposable

        public override void Dispose()
        {
        }

        #endregion
    }
}
