/*
 * Backs the metastore with SQL Server. The constructor makes sure the document schema exists
 * before anything else runs, and each BeginSession opens a session on a newly built connection.
 * Migrate reads the stored migration state, then runs each pending migration in its own session
 * and transaction. The updated state is stored in that same transaction, so a migration and its
 * record either commit together or not at all.
 */
using Microsoft.Data.SqlClient;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Seq.Metastore.MSSql.Schema;
using Serilog;
using Serilog.Events;

namespace Seq.Metastore.MSSql;

public sealed class MSSqlDocumentStore : DocumentStore
{
    /// <summary>
    /// Fixed id of the single document that records which migrations have been applied.
    /// </summary>
    const string MigrationStateId = "migration-state";

    readonly string _connectionString;
    readonly string? _msiResource;
    readonly string? _msiTenantId;
    readonly DocumentStoreCommandText _documentStoreCommandText;
    readonly ILogger _log;

    public MSSqlDocumentStore(string connectionString, string schema, string? msiResource, string? msiTenantId)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
        _msiResource = msiResource;
        _msiTenantId = msiTenantId;
        _documentStoreCommandText = new DocumentStoreCommandText(schema);
        _log = Serilog.Log.ForContext<MSSqlDocumentStore>();

        // Show log output immediately if requested, before opening the DB connection.
        Serilog.Log.Debug("Opening SQL Server metastore");

        // Construction blocks while the schema script runs, and it throws after three failed
        // attempts.
        SchemaUp.ApplyDocumentStoreSchema(_connectionString, schema, _msiResource, _msiTenantId);
    }

    public override void Migrate(MigrationList migrations)
    {
        _log.Debug("Checking metastore schema");

        var migrationState = ExportMigrationState();
        // A store with no applied migrations logs one Information line, then logs each migration
        // at Debug. An existing store logs each new migration at Information.
        var level = migrationState.AppliedMigrations.Count == 0 ? LogEventLevel.Debug : LogEventLevel.Information;
        if (level == LogEventLevel.Debug)
            _log.Information("Initializing a new metastore");

        // Keeps only migrations whose key is not yet recorded, in ascending Order. For example,
        // with pending orders 3 and 1 and order 2 already applied, 1 runs before 3.
        var toApply = from m in migrations
            let key = MigrationState.GetMigrationKey(m.Metadata)
            let name = m.Metadata.Name
            let order = m.Metadata.Order
            select (Key: key, Name: name, Order: order, Migration: m) into m
            where !migrationState.AppliedMigrations.ContainsKey(m.Key)
            orderby m.Order
            select m;

        // The pending set is fixed here before any migration changes migrationState.
        foreach (var migration in toApply.ToArray())
        {
            _log.Write(level, "Applying migration {MigrationName}", migration.Name);
            // The cast depends on BeginSession returning an MSSqlDocumentSession, which it does
            // here.
            using (var session = (MSSqlDocumentSession)BeginSession())
            {
                using var transaction = session.BeginTransaction();
                migration.Migration.Value.Apply(session);
                // The same state object is reused across the loop, so each stored copy also lists
                // the migrations applied earlier. Adding a key that already exists throws.
                migrationState.AppliedMigrations.Add(migration.Key, DateTime.UtcNow);
                session.Store(migrationState);
                // If Apply or Store throws, the transaction is disposed without commit and the
                // migration stays pending.
                transaction.Commit();
            }
        }

        _log.Debug("All migrations complete");
    }

    public override DocumentSession BeginSession()
    {
        return new MSSqlDocumentSession(
            ConnectionBuilder.Build(_connectionString, _msiResource, _msiTenantId),
            _documentStoreCommandText);
    }

    /// <summary>
    /// Disposing the store only logs, because every session owns and closes its own connection.
    /// </summary>
    public override void Dispose() => _log.Information("Closing metastore");

    public override MigrationState ExportMigrationState()
    {
        using var session = BeginSession();
        // A missing state document is treated as a fresh store with nothing applied.
        return session.TryLoad<MigrationState>(MigrationStateId, out var migrationState)
            ? migrationState
            : new MigrationState();
    }

    public override void ImportMigrationState(MigrationState migrationState)
    {
        using var session = BeginSession();
        session.Store(migrationState);
    }
}
