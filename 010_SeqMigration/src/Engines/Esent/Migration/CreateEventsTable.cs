/*
 * Creates the Events table with four non-null columns, holding each event's arrival order, UTC
 * timestamp ticks, hash and document bytes. The table is clustered by a primary index that orders
 * rows by time.
 */
using Seq.Migration.Engines.Esent.Data;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Vista;

namespace Seq.Migration.Engines.Esent.Migration
{
    class CreateEventsTable : IEventStoreMigration
    {
        public void Apply(EsentDBSession session)
        {
            JET_TABLEID tableId;
            Api.JetCreateTable(session.SessionId, session.DatabaseId, "Events", 0, 100, out tableId);
            
            JET_COLUMNID columnId;

            // {arrival_order: i64, utc_timestamp_ticks: i64, hash: u32, document_snappy_bytes: binary}
            Api.JetAddColumn(session.SessionId, tableId, "ArrivalOrder", new JET_COLUMNDEF { coltyp = VistaColtyp.LongLong, grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL }, null, 0, out columnId);
            Api.JetAddColumn(session.SessionId, tableId, "TimestampUtcTicks", new JET_COLUMNDEF { coltyp = VistaColtyp.LongLong, grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL }, null, 0, out columnId);
            Api.JetAddColumn(session.SessionId, tableId, "Hash", new JET_COLUMNDEF { coltyp = VistaColtyp.UnsignedLong, grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL }, null, 0, out columnId);
            // LongBinary is the variable-length long-value type, so a document of any size fits.
            // Unlike the three numeric columns, it is not marked fixed.
            Api.JetAddColumn(session.SessionId, tableId, "DocumentSnappyBytes", new JET_COLUMNDEF { coltyp = JET_coltyp.LongBinary, grbit = ColumndefGrbit.ColumnNotNULL }, null, 0, out columnId);

            // Keys sort by TimestampUtcTicks, then ArrivalOrder, both ascending. For example,
            // (100, 7) sorts before (100, 9), which sorts before (101, 2), so events with equal
            // ticks fall back to arrival order.
            var indexDef = "+TimestampUtcTicks\0+ArrivalOrder\0\0";
            Api.JetCreateIndex(session.SessionId, tableId, "ArrowOfTime", CreateIndexGrbit.IndexPrimary, indexDef, indexDef.Length, 100);
        }
    }
}
