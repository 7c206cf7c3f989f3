/*
 * Creates SQL Server document sessions from a connection string and keeps the store's migration
 * record as a document. Construction validates the schema name, optionally prepares an Azure
 * credential and token request, and runs the schema setup script first. Each session gets a new
 * connection, with a fresh access token when a resource was given. Migrate reads the stored
 * migration state, applies only unapplied migrations in Order, and saves the state inside each
 * migration's transaction.
 */
using System;
using System.Linq;
using System.Threading;
using Azure.Core;
using Azure.Identity;
using Microsoft.Data.SqlClient;
using Draritro.Migration;
using Draritro.Storage.MSSql.Schema;
using Serilog;
using Serilog.Events;

namespace Draritro.Storage.MSSql
{
    public sealed class MSSqlDocumentStore : DocumentStore
    {
        private const string MigrationStateId = "migration-state";
        private readonly DefaultAzureCredential? _azureServiceTokenProvider;
        private readonly TokenRequestContext? _azureTokenContext;

        private readonly string _connectionString;
        private readonly CommandText _commandText;
        private readonly ILogger _log;

        public MSSqlDocumentStore(string connectionString, string? schema, string? msiResource, string? msiTenantId)
        {
            _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            _commandText = new CommandText(schema);
            if (msiResource != null)
            {
                _azureServiceTokenProvider = new DefaultAzureCredential(false);
                // The token scope is the resource with any trailing slashes removed, plus
                // "/.default": both "res/" and "res" give "res/.default".
                _azureTokenContext = new TokenRequestContext(new[] { msiResource.TrimEnd('/') + "/.default" }, tenantId: msiTenantId);
            }

            _log = Log.ForContext<MSSqlDocumentStore>();
            Log.Debug("Opening SQL Server metastore");
            // The token is fetched synchronously here and serves only the schema script; each
            // session fetches its own later.
            SchemaUp.Apply(_connectionString, schema, _azureServiceTokenProvider?.GetToken(_azureTokenContext!.Value).Token);
        }

        public override void Migrate(MigrationList migrations)
        {
            _log.Debug("Checking metastore schema");
            var ms = ExportMigrationState();
            // An empty record means a new store. In that case per-migration lines drop to Debug,
            // and a single Information line announces initialization instead.
            var logEventLevel = ms.AppliedMigrations.Count == 0 ? LogEventLevel.Debug : LogEventLevel.Information;
            if (logEventLevel == LogEventLevel.Debug)
            {
                _log.Information("Initializing a new metastore");
            }
            // Keys already in the record are skipped, so rerunning Migrate applies nothing twice;
            // the remaining migrations run in ascending Order.
            foreach (var migration in migrations
                .Select(m => Tuple.Create(MigrationState.GetMigrationKey(m.Metadata), m.Metadata.Name, m.Metadata.Order, m))
                .Where(m => !ms.AppliedMigrations.ContainsKey(m.Item1))
                .OrderBy(m => m.Item3)
                .ToArray())
            {
                _log.Write(logEventLevel, "Applying migration {MigrationName}", migration.Item2);
                // Each migration gets its own session and serializable transaction. Its changes
                // and the updated record commit together, and if Apply throws before Commit,
                // neither is kept.
                using (var session = (MSSqlDocumentSession)BeginSession())
                using (var transaction = session.BeginTransaction())
                {
                    migration.Item4.Value.Apply(session);
                    ms.AppliedMigrations.Add(migration.Item1, DateTime.UtcNow);
                    session.Store(ms);
                    transaction.Commit();
                }
            }
            _log.Debug("All migrations complete");
        }

        public override DocumentSession BeginSession()
        {
            var connection = new SqlConnection(_connectionString);
            if (_azureServiceTokenProvider != null)
            {
                var awaiter = _azureServiceTokenProvider.GetTokenAsync(_azureTokenContext!.Value).GetAwaiter();
                while (!awaiter.IsCompleted)
                {
                    Thread.Sleep(10);
                }
                connection.AccessToken = awaiter.GetResult().Token;
            }
            return new MSSqlDocumentSession(connection, _commandText);
        }

        public override void Dispose() => _log.Information("Closing metastore");

        public override MigrationState ExportMigrationState()
        {
            using (var session = BeginSession())
            {
                // With no stored record, a blank state is returned, which Migrate treats as a new
                // store.
                if (!session.TryLoad<MigrationState>(MigrationStateId, out var doc))
                {
                    doc = new MigrationState();
                }
                return doc;
            }
        }

        public override void ImportMigrationState(MigrationState migrationState)
        {
            using (var session = BeginSession())
            {
                // This write runs without BeginTransaction, so it belongs to no transaction of
                // this session.
                session.Store(migrationState);
            }
        }
    }
}
