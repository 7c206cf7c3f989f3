/*
 * Presents one ESENT database file as a migration storage extent. The constructor creates the
 * directory, opens the database and runs EventStoreMigrator on it before any Add or Get can run,
 * and Dispose closes it. Each Add and each Get opens its own session and events table.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Flare.Events;
using Seq.Migration.Engines.Esent.Data;
using Seq.Storage.Isam;
using Seq.Storage.Isam.Migration;
using Serilog;

namespace Seq.Migration.Engines.Esent
{
    internal class EsentStorageExtent : StorageExtent
    {
        readonly SeqDB _db;

        public EsentStorageExtent(ExtentRange range, string dataFilePath) : base(range, dataFilePath)
        {
            Log.Debug("Opening ESENT extent on {DataFilePath}", DataFilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(DataFilePath)!);
            _db = new SeqDB(DataFilePath, "Seq-Extent-" + range);
            new EventStoreMigrator().Migrate(_db);
        }

        public override void Dispose()
        {
            _db.Dispose();
        }

        public override void Add(StructuredEvent[] events)
        {
            using var session = _db.BeginSession(null, "add");
            using var table = new EventsTable(session);
            table.Add(events);
        }

        public override IEnumerable<StructuredEvent> Get(CancellationToken cancel)
        {
            using var session = _db.BeginSession(null, "migration");
            using var table = new EventsTable(session);
            // As an iterator, this keeps the session and table open until enumeration finishes or
            // the enumerator is disposed.
            foreach (var evt in table.Get(cancel))
                yield return evt;
        }
    }
}
