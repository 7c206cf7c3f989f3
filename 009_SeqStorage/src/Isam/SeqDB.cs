using System;
using System.IO;
using Microsoft.Isam.Esent.Interop;
using Serilog;

namespace Seq.Storage.Isam
{
    /// <summary>
    /// One ESENT database file with its own instance, whose logs and temporary files sit beside
    /// it. A writable database is created when the file doesn't exist yet.
    /// </summary>
    public sealed class SeqDB : IDisposable
    {
        /// <summary>
        /// Whether compaction may release unused space in place rather than defragmenting.
        /// </summary>
        public static bool EnableSparseFileSupport { get; set; }

        readonly Instance _instance;
        readonly string _path;
        readonly ILogger _log;

        public SeqDB(string path, string name, bool write = true)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (name == null) throw new ArgumentNullException(nameof(name));

            _path = path;
            _log = Log.ForContext<SeqDB>().ForContext("DatabasePath", path);

            var folder = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
            _instance = new Instance(name);
            _instance.Parameters.SystemDirectory = folder;
            _instance.Parameters.LogFileDirectory = folder;
            _instance.Parameters.TempDirectory = folder;
            _instance.Parameters.AlternateDatabaseRecoveryDirectory = folder;
            _instance.Parameters.CircularLog = true;
            _instance.Init();

            if (!File.Exists(path))
            {
                if (!write)
                    throw new FileNotFoundException("The database file does not exist.", path);

                _log.Information("Creating database");
                using (var session = new Session(_instance))
                {
                    JET_DBID dbid;
                    Api.JetCreateDatabase(session, path, null, out dbid, CreateDatabaseGrbit.None);
                }
            }
        }

        /// <summary>
        /// The tag names the session in the log.
        /// </summary>
        public SeqDBSession BeginSession(Action notifyDisposed = null, string tag = null)
        {
            _log.Verbose("Beginning session {Tag}", tag);
            return new SeqDBSession(_instance, _path, notifyDisposed);
        }

        public void Dispose()
        {
            _instance.Dispose();
        }
    }
}
