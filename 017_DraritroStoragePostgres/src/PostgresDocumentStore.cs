/*
 * Hands out sessions over a PostgreSQL documents table and applies pending migrations.
 * Construction first makes sure the schema exists through SchemaUp. Migrate reads the stored
 * migration state and selects, in Order, the migrations whose key is not yet recorded. Each one
 * runs in its own serializable transaction, and the updated state document is stored inside that
 * same transaction, so a migration and its record commit together.
 */
using System;
using System.Data.Common;
using System.Linq;
using Npgsql;
using Draritro.Documents;
using Draritro.Migration;
using Draritro.Serialization;
using Serilog;
using Draritro.Storage.Postgres.Schema;

namespace Draritro.Storage.Postgres
{
	public class PostgresDocumentStore : DocumentStore
	{
		private const string MigrationStateId = "migration-state";
		private readonly string _connectionString;
		private readonly CommandText _commandText;
		private readonly ILogger _log;


		public PostgresDocumentStore(string connectionString, string schema)
		{
			if (connectionString == null)
				throw new ArgumentNullException("connectionString");
			_connectionString = connectionString;
			_commandText = new CommandText(schema);
			_log = Log.ForContext<PostgresDocumentStore>();
			Log.Debug("Opening PostgreSQL metastore");
			SchemaUp.Apply(_connectionString, schema);
		}


		public override void Migrate(MigrationList migrations)
		{
			_log.Debug("Checking metastore schema");
			var ms = ExportMigrationState();
			// An empty applied map marks a new store, and its per-migration messages are logged at
			// Debug; an existing store logs them at Information.
			var logLevel = ms.AppliedMigrations.Count == 0 ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information;
			if (logLevel == Serilog.Events.LogEventLevel.Debug)
				_log.Information("Initializing a new metastore");
			var migrationsToApply = from m in migrations
									select new
									{
										Key = MigrationState.GetMigrationKey(m.Metadata),
										m.Metadata.Name,
										m.Metadata.Order,
										Instance = m
									} into m
									where !ms.AppliedMigrations.ContainsKey(m.Key)
									orderby m.Order
									select m;
			// ToArray fixes the pending list before the loop adds keys to the dictionary that the
			// where clause reads.
			foreach (var migration in migrationsToApply.ToArray())
			{
				_log.Write(logLevel, "Applying migration {MigrationName}", migration.Name);
				using (var session = (PostgresDocumentSession)BeginSession())
				{
					using var tx = session.BeginTransaction();
					migration.Instance.Value.Apply(session);
					ms.AppliedMigrations.Add(migration.Key, DateTime.UtcNow);
					session.Store(ms);
					tx.Commit();
				}
			}
			_log.Debug("All migrations complete");
		}


		public override MigrationState ExportMigrationState()
		{
			using (var session = BeginSession())
				return session.TryLoad<MigrationState>(MigrationStateId, out var state) ? state : new MigrationState();
		}


		public override void ImportMigrationState(MigrationState migrationState)
		{
			if (migrationState is null)
				throw new ArgumentNullException(nameof(migrationState));
			using var session = BeginSession();
			session.Store(migrationState);
		}


		/// <summary>
		/// Every session gets its own new connection, and disposing the session closes it.
		/// </summary>
		public override DocumentSession BeginSession() => new PostgresDocumentSession(new NpgsqlConnection(_connectionString), _commandText);


		public override void Dispose() => _log.Information("Closing metastore");
	}
}
