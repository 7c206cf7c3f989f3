/*
 * Wraps one ESENT session bound to a single database, which the constructor attaches and then
 * opens. Tables, transactions and updates it hands out all use that session, so they must not
 * outlive it. Dispose ends the session and then runs the optional callback, even if ending the
 * session throws.
 */
using System;
using System.Collections.Generic;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Windows7;
using Seq.Diagnostics.Logging;
using Serilog;

namespace Seq.Storage.Isam
{
    public sealed class SeqDBSession : IDisposable
    {
        readonly Action _notifyDisposed;
        readonly JET_DBID _dbid;
        readonly Session _session;
        readonly ILogger _log;

        public SeqDBSession(Instance instance, string path, Action notifyDisposed = null)
        {
            _notifyDisposed = notifyDisposed;
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            if (path == null) throw new ArgumentNullException(nameof(path));

            _session = new Session(instance);
            _log = Log.ForContext<SeqDBSession>().ForContext("SessionId", _session.JetSesid);

            // The database is attached with background maintenance enabled, then opened for this
            // session.
            Api.JetAttachDatabase(_session, path, Windows7Grbits.EnableAttachDbBackgroundMaintenance);
            Api.JetOpenDatabase(_session, path, null, out _dbid, OpenDatabaseGrbit.None);
        }

        /// <summary>
        /// Session converts implicitly to JET_SESID, so this returns the native handle.
        /// </summary>
        public JET_SESID SessionId { get { return _session; } }
        public JET_DBID DatabaseId { get { return _dbid; } }

        public void OpenTable(string tableName, out Table table, out IDictionary<string, JET_COLUMNID> columns)
        {
            table = new Table(_session, _dbid, tableName, OpenTableGrbit.None);
            columns = Api.GetColumnDictionary(_session, table);
        }

        public Transaction BeginTransaction()
        {
            return new Transaction(_session);
        }

        public Update PrepareInsert(Table table)
        {
            return new Update(_session, table, JET_prep.Insert);
        }

        /// <summary>
        /// Replaces the current row without taking a write lock first.
        /// </summary>
        public Update PrepareReplaceNoLock(Table table)
        {
            return new Update(_session, table, JET_prep.ReplaceNoLock);
        }

        public void Dispose()
        {
            try
            {
                _log.Verbose("Disposing session");
                _session?.Dispose();
            }
            finally
            {
                // In finally so the owner learns of disposal even when ending the session fails.
                _notifyDisposed?.Invoke();
            }
        }
    }
}
