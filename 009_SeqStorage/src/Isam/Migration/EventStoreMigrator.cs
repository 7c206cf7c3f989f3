/*
 * Brings an ESENT database up to date by running named schema migrations that have not been
 * recorded yet. GetAppliedMigrations reads the names already stored in the SchemaVersions table,
 * and creates that table first when it is absent. Migrate then runs each remaining migration in
 * list order through Apply. Apply runs one migration and records its name with a UTC timestamp
 * inside a single transaction, so the change and its record commit together. The name is the only
 * identity a migration has: renaming an entry makes it look unapplied, and it runs again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Serilog;

namespace Seq.Storage.Isam.Migration
{
    class EventStoreMigrator
    {
        readonly ILogger _log = Log.ForContext<EventStoreMigrator>();
        /// <summary>
        /// Ordered name and migration pairs. Pending migrations run in this order, and each name
        /// must stay distinct and fit the 127-character MigrationName column.
        /// </summary>
        readonly IEnumerable<Tuple<string, IEventStoreMigration>> _migrations;

        public EventStoreMigrator()
        {
            _migrations = new[]
            {
                Tuple.Create("Create Events Table", (IEventStoreMigration) new CreateEventsTable()),
            };
        }

        public void Migrate(SeqDB db)
        {
            _log.Debug("Checking database schema version");

            // Runs in its own session before any migration. On a fresh database it also creates
            // the SchemaVersions table, so the table exists by the time it is opened below.
            var applied = GetAppliedMigrations(db);

            // Matching is by exact, case-sensitive name. For example, with applied = {"Create
            // Events Table"} the filter yields an empty array and nothing runs.
            var toApply = _migrations.Where(m => !applied.Contains(m.Item1)).ToArray();

            _log.Debug("{CountToApply} migrations to apply", toApply.Length);

            // One session and one open SchemaVersions cursor are shared by every Apply call.
            // Column ids are looked up by name once here rather than per migration.
            using (var session = db.BeginSession(null, "migration"))
            {
                Table schemaVersions;
                IDictionary<string, JET_COLUMNID> schemaVersionsColumns;
                session.OpenTable(SchemaVersionsTableName, out schemaVersions, out schemaVersionsColumns);
                var schemaVersionsMigrationNameColumn = schemaVersionsColumns[MigrationNameColumnName];
                var schemaVersionsAppliedAtOffsetUtcColumn = schemaVersionsColumns[AppliedAtUtcColumnName];

                // Each migration commits separately. If one throws, the ones before it stay
                // recorded, and its own name is never inserted, so a later Migrate call starts
                // again from it.
                foreach (var migration in toApply)
                {
                    Apply(
                        session,
                        migration.Item1,
                        migration.Item2,
                        schemaVersions,
                        schemaVersionsMigrationNameColumn,
                        schemaVersionsAppliedAtOffsetUtcColumn);
                }
            }

            _log.Debug("All migrations complete");
        }

        void Apply(
            SeqDBSession session,
            string migrationName,
            IEventStoreMigration migration,
            Table schemaVersions,
            JET_COLUMNID migrationNameColumn,
            JET_COLUMNID appliedAtColumn)
        {
            _log.Information("Applying migration {MigrationName}", migrationName);

            using (var tx = session.BeginTransaction())
            {
                // The schema change runs before the version row is written, so a migration that
                // throws leaves no row claiming it ran.
                migration.Apply(session);

                using (var update = session.PrepareInsert(schemaVersions))
                {
                    // Written as UTF-16 to match the column's Unicode code page, and read back
                    // with the same encoding in GetAppliedMigrations.
                    Api.SetColumn(session.SessionId, schemaVersions, migrationNameColumn, migrationName, Encoding.Unicode);
                    Api.SetColumn(session.SessionId, schemaVersions, appliedAtColumn, DateTime.UtcNow);
                    update.Save();
                }

                tx.Commit(CommitTransactionGrbit.None);
                _log.Debug("Migration applied successfully");
            }
        }

        HashSet<string> GetAppliedMigrations(SeqDB db)
        {
            var applied = new HashSet<string>();

            using (var session = db.BeginSession(null, "migration check"))
            {
                Table schemaVersions;
                IDictionary<string, JET_COLUMNID> schemaVersionsColumns;
                try
                {
                    // A missing table is the only error treated as a fresh database; any other
                    // ESENT error propagates to the caller.
                    session.OpenTable(SchemaVersionsTableName, out schemaVersions, out schemaVersionsColumns);
                }
                catch (EsentObjectNotFoundException)
                {
                    // The new table is empty, so no migration counts as applied and every listed
                    // migration will run.
                    CreateSchemaVersionsTable(session);
                    return applied;
                }

                var schemaVersionsMigrationNameColumn = schemaVersionsColumns[MigrationNameColumnName];

                // Walking the Id index visits rows in ascending autoincrement order, which is the
                // order they were recorded. TryMoveFirst returns false when the table exists but
                // has no rows.
                Api.JetSetCurrentIndex(session.SessionId, schemaVersions, IdIndexName);
                if (!Api.TryMoveFirst(session.SessionId, schemaVersions))
                    return applied;

                do
                {
                    string name = Api.RetrieveColumnAsString(session.SessionId, schemaVersions, schemaVersionsMigrationNameColumn, Encoding.Unicode);
                    applied.Add(name);
                }
                while (Api.TryMoveNext(session.SessionId, schemaVersions));
            }

            return applied;
        }

        void CreateSchemaVersionsTable(SeqDBSession session)
        {
            _log.Information("Creating {SchemaVersions} table", SchemaVersionsTableName);

            // The table, its columns and its index are all created in one transaction, which is
            // committed only after the index has been added.
            using (var tx = new Transaction(session.SessionId))
            {
                JET_TABLEID tableId;
                // An initial size of 0 pages leaves allocation to ESENT, and a density of 100
                // packs pages fully for rows added in increasing Id order.
                Api.JetCreateTable(session.SessionId, session.DatabaseId, SchemaVersionsTableName, 0, 100, out tableId);
                JET_COLUMNID columnId;

                // Autoincrement fills Id on insert, which is why Apply never sets it.
                Api.JetAddColumn(session.SessionId, tableId, IdColumnName, new JET_COLUMNDEF { coltyp = JET_coltyp.Long, grbit = ColumndefGrbit.ColumnAutoincrement | ColumndefGrbit.ColumnNotNULL | ColumndefGrbit.ColumnFixed }, null, 0, out columnId);
                // cbMax is counted in bytes. At two bytes per UTF-16 code unit, 127 * 2 = 254
                // bytes holds 127 characters.
                Api.JetAddColumn(session.SessionId, tableId, MigrationNameColumnName, new JET_COLUMNDEF { coltyp = JET_coltyp.Text, grbit = ColumndefGrbit.ColumnNotNULL, cbMax = MigrationNameColumnLength * 2, cp = JET_CP.Unicode }, null, 0, out columnId);
                Api.JetAddColumn(session.SessionId, tableId, AppliedAtUtcColumnName, new JET_COLUMNDEF { coltyp = JET_coltyp.DateTime, grbit = ColumndefGrbit.ColumnNotNULL | ColumndefGrbit.ColumnFixed }, null, 0, out columnId);

                // Ascending key on Id: the key name ends with one null and the list ends with a
                // second. Length is 5, which includes both terminators.
                var indexDef = "+Id\0\0";
                Api.JetCreateIndex(session.SessionId, tableId, IdIndexName, CreateIndexGrbit.IndexPrimary | CreateIndexGrbit.IndexUnique, indexDef, indexDef.Length, 100);

                tx.Commit(CommitTransactionGrbit.None);
            }
        }

        /// <summary>
        /// These names are shared by table creation, column lookup and index selection. Changing
        /// one would stop the code from finding tables already created under the old name.
        /// </summary>
        const string SchemaVersionsTableName = "SchemaVersions";
        const string IdColumnName = "Id";
        const string IdIndexName = "IdIndex";
        const string MigrationNameColumnName = "MigrationName";
        const int MigrationNameColumnLength = 127;
        const string AppliedAtUtcColumnName = "AppliedAtUtc";
    }
}
