using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.Data.SqlClient;
using Draritro.Migration;
using Draritro.Storage.MSSql.Schema;
using Serilog;
using Serilog.Events;

namespace Draritro.Storage.MSSql
{
    /// <summary>
    /// Provides support for storing JavaScript objects in SQL Server.
    /// </summary>
    public sealed class SqlClientDocumentStore
        : DocumentStore
    {
        /// <summary>
        /// The migration state is kept as an ordinary document under this ID, so enumerating or
        /// exporting with no prefix also returns it.
        /// </summary>
        private const string MigrationStateId = "migration-state";

        private readonly AzureServiceTokenProvider _azureServiceTokenProvider;
        private readonly string _connectionString;
        private readonly string _msiResource;
        private readonly string _msiTenantId;
        private readonly CommandText _commandText;
        private readonly ILogger _log;

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlClientDocumentStore"/> class
        /// with specific connection string, schema, and MSI parameters.
        /// </summary>
        /// <param name="connectionString">The SQL Server connection string.</param>
        /// <param name="schema">The database schema to use, if any.</param>
        /// <param name="msiResource">The value of <c>Resource</c> when using managed service identity.</param>
        /// <param name="msiTenantId">The value of <c>TenantId</c> when using managed service identity.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connectionString"/> is <c>null</c>.</exception>
        public SqlClientDocumentStore(string connectionString, string schema, string msiResource, string msiTenantId)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _msiResource = msiResource;
            _msiTenantId = msiTenantId;
            _commandText = new CommandText(schema);
            // A managed identity token is requested only when a resource is given; a tenant ID
            // alone has no effect.
            if (_msiResource != null)
            {
                _azureServiceTokenProvider = new AzureServiceTokenProvider();
            }
            _log = Log.ForContext<SqlClientDocumentStore>();

            Log.Debug("Opening SQL Server metastore");
            // Creates or updates the backing schema on construction, so constructing a store needs
            // database access and may change the database.
            SchemaUp.Apply(_connectionString, schema, _azureServiceTokenProvider?.GetAccessTokenAsync(_msiResource, _msiTenantId).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Assumes the document store is unmigrated and applies all available migrations.
        /// </summary>
        /// <param name="migrations">A collection of available migrations.</param>
        /// <exception cref="ArgumentNullException"><paramref name="migrations"/> is <c>null</c>.</exception>
        /// <exception cref="MigrationException">A migration in the sequence has failed.</exception>
        public override void Migrate(IEnumerable<Lazy<IMigration, MigrationMetadata>> migrations)
        {
            _log.Debug("Checking metastore schema");
            var ms = ExportMigrationState();
            // An empty applied list means a fresh store, and each migration is then logged at
            // Debug instead of Information.
            var level = ms.AppliedMigrations.Count == 0 ? LogEventLevel.Debug : LogEventLevel.Information;
            if (level == LogEventLevel.Debug)
                _log.Information("Initializing a new metastore");

            // Filters out applied keys before sorting by Order, and ToArray fixes the list before
            // any migration runs.
            foreach (var migration in migrations
                .Select(m => (key: MigrationState.GetMigrationKey(m.Metadata), name: m.Metadata.Name, order: m.Metadata.Order, suppressTransaction: m.Metadata.SuppressTransaction, value: m))
                .Where(m => !ms.AppliedMigrations.ContainsKey(m.key))
                .OrderBy(m => m.order)
                .ToArray())
            {
                _log.Write(level, "Applying migration {MigrationName}", migration.name);
                // Each migration uses its own session, so a failure leaves earlier ones committed
                // and recorded.
                using (SqlClientDocumentSession session = (SqlClientDocumentSession)BeginSession())
                using (SqlTransaction tx = migration.suppressTransaction ? null : session.BeginTransaction())
                {
                    migration.value.Value.Apply(session);
                    // Records the migration in the same transaction as its changes, so they are
                    // committed together or not at all.
                    ms.AppliedMigrations.Add(migration.key, DateTime.UtcNow);
                    session.Store(MigrationStateId, ms);
                    // If the migration throws, Commit is not reached and disposing the transaction
                    // rolls the changes back.
                    tx?.Commit();
                }
            }

            _log.Debug("All migrations complete");
        }

        /// <summary>
        /// Starts a connection to the store.
        /// </summary>
        /// <returns>A disposable <see cref="DocumentSession"/> object.</returns>
        public override DocumentSession BeginSession(string tag = null)
        {
            SqlConnection connection = new SqlConnection(_connectionString);
            if (_azureServiceTokenProvider != null)
            {
                // Blocks synchronously on the token request, and each session fetches a token
                // before connecting.
                connection.AccessToken = _azureServiceTokenProvider.GetAccessTokenAsync(_msiResource, _msiTenantId)
                    .GetAwaiter()
                    .GetResult();
            }
            return new SqlClientDocumentSession(connection, _commandText, tag);
        }

        /// <summary>
        /// Disposes the document store.
        /// </summary>
        public override void Dispose()
        {
            _log.Information("Closing metastore");
        }

        /// <summary>
        /// Exports the state of the Draritro metastore.
        /// </summary>
        /// <returns>An instance of the <see cref="MigrationState"/> class.</returns>
        public override MigrationState ExportMigrationState()
        {
            using (DocumentSession session = BeginSession("export-migration-state"))
                return session.TryLoad(MigrationStateId, out MigrationState ms) ? ms : new MigrationState();
        }

        /// <summary>
        /// Imports the state of the Draritro metastore.
        /// </summary>
        /// <param name="migrationState">The instance of the <see cref="MigrationState"/> class.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="migrationState"/> is <c>null</c>.
        /// </exception>
        public override void ImportMigrationState(MigrationState migrationState)
        {
            if (migrationState == null)
                throw new ArgumentNullException(nameof(migrationState));

            using (DocumentSession session = BeginSession("import-migration-state"))
                session.Store(MigrationStateId, migrationState);
        }
    }
}
