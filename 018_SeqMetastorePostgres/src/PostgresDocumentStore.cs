/*
 * Keeps documents in PostgreSQL and brings their stored schema up to date. The constructor applies
 * the base schema first. Each session opens its own connection, with command text bound to the
 * chosen schema. Migrate reads the saved migration state, applies each migration it does not
 * record in ascending Order, and stores the updated state alongside each one.
 */
using Npgsql;
using Serilog;
using Serilog.Events;
using Seq.Metastore.Migration;
using Seq.Metastore.Postgres.Schema;
using System;
using System.Linq;

namespace Seq.Metastore.Postgres;

public class PostgresDocumentStore : DocumentStore
{
    /// <summary>
    /// Id under which the migration state document is loaded.
    /// </summary>
    const string MigrationStateId = "migration-state";

    readonly string _connectionString;
    readonly DocumentStoreCommandText _documentStoreCommandText;
    readonly ILogger _log;

    public PostgresDocumentStore(string connectionString, string schema)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        _documentStoreCommandText = new DocumentStoreCommandText(schema);

        _log = Log.ForContext<PostgresDocumentStore>();
        _log.Debug("Opening PostgreSQL metastore");

        // The schema script runs synchronously here, so a store that cannot reach the database
        // fails in the constructor after up to three attempts rather than on first use.
        SchemaUp.ApplyDocumentStoreSchema(_connectionString, schema);
    }

    public override void Migrate(MigrationList migrations)
    {
        _log.Debug("Checking metastore schema");
        var ms = ExportMigrationState();

        // An empty applied-migrations map means a new metastore, so each applied migration is
        // logged at Information; otherwise Debug is used.
        var migrateLevel = ms.AppliedMigrations.Count == 0 ? LogEventLevel.Information : LogEventLevel.Debug;
        if (migrateLevel == LogEventLevel.Information)
        {
            _log.Information("Initializing a new metastore");
        }

        var available = migrations.Select(m => (Key: MigrationState.GetMigrationKey(m.Metadata), m.Metadata.Name, m.Metadata.Order, m)).OrderBy(m => m.Order);

        // The pending list is fixed before any migration runs, by key lookup against the state
        // loaded above.
        foreach (var migration in available.Where(m => !ms.AppliedMigrations.ContainsKey(m.Key)).ToArray())
        {
            _log.Write(migrateLevel, "Applying migration {MigrationName}", migration.Name);

            using (var session = (PostgresDocumentSession)BeginSession())
            using (var tran = session.BeginTransaction())
            {
                // The migration, its key with a UTC timestamp, and the stored state go through one
                // session and transaction, so they are committed together by the single Commit.
                migration.m.Value.Apply(session);
                ms.AppliedMigrations.Add(migration.Key, DateTime.UtcNow);
                session.Store(ms);
                tran.Commit();
            }
        }

        _log.Debug("All migrations complete");
    }

    public override MigrationState ExportMigrationState()
    {
        using (var session = BeginSession())
        {
            if (session.TryLoad<MigrationState>(MigrationStateId, out var state))
                return state;

            return new MigrationState();
        }
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        if (migrationState == null) throw new ArgumentNullException(nameof(migrationState));

        using (var session = BeginSession())
        {
            session.Store(migrationState);
        }
    }

    public override DocumentSession BeginSession()
    {
        return new PostgresDocumentSession(new NpgsqlConnection(_connectionString), _documentStoreCommandText);
    }

    public override void Dispose()
    {
        _log.Information("Closing metastore");
    }
}
