/*
 * Reads documents and applied-migration names out of an ESENT database file. The constructor
 * creates and initializes an ESENT instance whose system, log, recovery and temp directories are
 * all the directory holding the database file. Each export opens its own session through
 * BeginSession, which attaches and opens the database and opens one named table, then walks that
 * table through an index. ExportAll is lazy, so its session stays open until enumeration ends or
 * the enumerator is disposed. Dispose releases the instance.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Migration.Documents.Esent;

public sealed class EsentDocumentStore:ILegacyDocumentStore
{
    const string DefaultInstanceName = "Draritro";
    readonly string                 _path;
    readonly Instance               _instance;

    public EsentDocumentStore(string path, string instanceName = DefaultInstanceName)
    {
        if (path == null) throw new ArgumentNullException(nameof(path));
        if (instanceName == null) throw new ArgumentNullException(nameof(instanceName));

        // A full path is resolved first because the ESENT working directories below are derived
        // from its parent directory.
        _path          = Path.GetFullPath(path);
        var systemPath = Path.GetDirectoryName(_path)!;

        _instance = new Instance(instanceName);

        // Circular logging lets ESENT reuse its log files rather than keep every generation beside
        // the database.
        _instance.Parameters.CircularLog                = true;
        _instance.Parameters.SystemDirectory            = systemPath;
        _instance.Parameters.LogFileDirectory           = systemPath;
        _instance.Parameters.AlternateDatabaseRecoveryDirectory = systemPath;
        _instance.Parameters.TempDirectory              = systemPath;
        _instance.Parameters.MaxSessions                = 1_000;
        _instance.Parameters.MaxVerPages                = 256;
        _instance.Parameters.MaxTemporaryTables         = 1024;

        // The parameters above are set before Init because Init creates the instance with them.
        _instance.Init();
    }

    public void Dispose()
    {
        _instance?.Dispose();
    }

    public IEnumerable<KeyValuePair<string, string>> ExportAll()
    {
        using var session = BeginSession("Documents", out var table, out var columns);

        Api.JetSetCurrentIndex(session, table, "DocumentIds");
        // An empty key with SeekGE positions on the first record of the DocumentIds index, so the
        // loop visits every row in index order. An empty table makes TrySeek return false and
        // nothing is yielded.
        Api.MakeKey(session, table, "", Encoding.Unicode, MakeKeyGrbit.NewKey);

        if (Api.TrySeek(session, table, SeekGrbit.SeekGE))
        {
            do
            {
                // Both columns are read as UTF-16 text.
                var key   = Api.RetrieveColumnAsString(session, table, columns["DocumentId"], Encoding.Unicode)!;
                var value = Api.RetrieveColumnAsString(session, table, columns["Document"]  , Encoding.Unicode)!;

                yield return new KeyValuePair<string, string>(key, value);
            }
            while (Api.TryMoveNext(session, table));
        }
    }
    
    /// <summary>
    /// The caller owns the returned session and must dispose it. If attaching or opening the
    /// database throws, the error is logged, the session is disposed here and the exception is
    /// rethrown.
    /// </summary>
    Session BeginSession(string tableName, out Table table, out IDictionary<string, JET_COLUMNID> columns)
    {
        var session = new Session(_instance);
        JET_DBID dbid;

        try
        {
            Api.JetAttachDatabase(session, _path, AttachDatabaseGrbit.None);
            Api.JetOpenDatabase(session, _path, default, out dbid, OpenDatabaseGrbit.None);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Session initialization failed");
            session.Dispose();
            throw;
        }

        table   = new Table(session, dbid, tableName, OpenTableGrbit.None);
        columns = Api.GetColumnDictionary(session, table);

        return session;
    }

    public MigrationState ExportMigrationState()
    {
        var ret = new MigrationState();
        
        // One timestamp is taken before reading, so every migration gets the same time: the moment
        // of export.
        var timestamp = DateTime.UtcNow;

        using var session = BeginSession("SchemaVersions", out var table, out var columns);

        var name = columns["MigrationName"];

        Api.JetSetCurrentIndex(session, table, "IdIndex");

        // An empty SchemaVersions table yields an empty state.
        if (!Api.TryMoveFirst(session, table))
            return ret;

        do
        {
            var migrationName = Api.RetrieveColumnAsString(session, table, name, Encoding.Unicode)!;
            
            ret.AppliedMigrations.Add(migrationName, timestamp);
        }
        while (Api.TryMoveNext(session, table));
            
        return ret;
    }
}
