/*
 * Moves key-value pairs out of the legacy ESENT KeyValueStore table. Migrate opens a session and
 * hands a lazy enumeration of every key and value to the import callback. It then drops the table,
 * so a later run has nothing left to move.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Seq.Storage.Isam;
using Serilog;

namespace Seq.Storage.Legacy
{
    public sealed class LegacyKeyValueStore : IDisposable
    {
        readonly SeqDBSession _session;
        readonly Table _keyValueStore;
        readonly JET_COLUMNID _keyCol;
        readonly JET_COLUMNID _valueCol;
        readonly ILogger _log;

        public const string KeyValueTableName = "KeyValueStore";

        const string KeyColumnName = "Key";
        const string KeyIndexName = "Keys";
        const string ValueColumnName = "Value";

        public LegacyKeyValueStore(SeqDBSession session)
        {
            if (session == null) throw new ArgumentNullException("session");
            _session = session;
            _log = Log.ForContext<LegacyKeyValueStore>().ForContext("SessionId", _session.SessionId);
            IDictionary<string, JET_COLUMNID> columns;
            _session.OpenTable(KeyValueTableName, out _keyValueStore, out columns);
            _keyCol = columns[KeyColumnName];
            _valueCol = columns[ValueColumnName];
        }

        IEnumerable<KeyValuePair<string, string>> Enumerate()
        {
            Api.JetSetCurrentIndex(_session.SessionId, _keyValueStore, KeyIndexName);

            // Seeking greater-or-equal to the empty key lands on the first entry in Keys index
            // order. An empty table ends the sequence at once.
            Api.MakeKey(_session.SessionId, _keyValueStore, "", Encoding.Unicode, MakeKeyGrbit.NewKey);
            if (!Api.TrySeek(_session.SessionId, _keyValueStore, SeekGrbit.SeekGE))
                yield break;

            do
            {
                var key = Api.RetrieveColumnAsString(_session.SessionId, _keyValueStore, _keyCol, Encoding.Unicode);
                var value = Api.RetrieveColumnAsString(_session.SessionId, _keyValueStore, _valueCol, Encoding.Unicode);
                yield return new KeyValuePair<string, string>(key, value);
            } while (Api.TryMoveNext(_session.SessionId, _keyValueStore));
        }


        public void Dispose()
        {
            _log.Verbose("Disposing legacy key value store");
            if (_keyValueStore != null) _keyValueStore.Dispose();
        }

        /// <summary>
        /// import must enumerate the pairs before it returns, because the table is disposed when
        /// the inner using block ends.
        /// </summary>
        public static void Migrate(Isam.SeqDB seqDb, Action<IEnumerable<KeyValuePair<string, string>>> import)
        {
            using (var dbSession = seqDb.BeginSession(null, "legacy migration"))
            {
                // An EsentObjectNotFoundException thrown anywhere in this block ends the migration
                // without the table drop.
                try
                {
                    using (var legacyStore = new LegacyKeyValueStore(dbSession))
                    {
                        var kvps = legacyStore.Enumerate();
                        import(kvps);
                    }
                    // The table is dropped only after import returns normally; any other exception
                    // from import propagates and leaves the legacy table in place.
                    Api.JetDeleteTable(dbSession.SessionId, dbSession.DatabaseId, KeyValueTableName);
                }
                catch (EsentObjectNotFoundException)
                {
                    // Not there, no legacy data
                }
            }
        }
    }
}
