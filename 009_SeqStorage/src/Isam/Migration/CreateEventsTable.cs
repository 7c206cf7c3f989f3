/*
 * Creates the ESENT "Events" table in the session's database. It has four non-null columns: two
 * 64-bit integers, an unsigned 32-bit hash and a long binary document. Its primary index orders
 * rows by timestamp and then by arrival order. The table handle returned by creation is used for
 * every column and for the index.
 */
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Vista;

namespace Seq.Storage.Isam.Migration
{
    public class CreateEventsTable : IEventStoreMigration
    {
        public void Apply(SeqDBSession session)
        {
            JET_TABLEID tableId;
            // Used as the page fill percentage for both the table and its primary index.
            const int density = 100;
            Api.JetCreateTable(session.SessionId, session.DatabaseId, "Events", 0, density, out tableId);

            JET_COLUMNID columnId;
            Api.JetAddColumn(session.SessionId, tableId, "ArrivalOrder", new JET_COLUMNDEF
            {
                coltyp = VistaColtyp.LongLong,
                grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL,
            }, null, 0, out columnId);
            Api.JetAddColumn(session.SessionId, tableId, "TimestampUtcTicks", new JET_COLUMNDEF
            {
                coltyp = VistaColtyp.LongLong,
                grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL,
            }, null, 0, out columnId);
            Api.JetAddColumn(session.SessionId, tableId, "Hash", new JET_COLUMNDEF
            {
                coltyp = VistaColtyp.UnsignedLong,
                grbit = ColumndefGrbit.ColumnFixed | ColumndefGrbit.ColumnNotNULL,
            }, null, 0, out columnId);
            Api.JetAddColumn(session.SessionId, tableId, "DocumentSnappyBytes", new JET_COLUMNDEF
            {
                coltyp = JET_coltyp.LongBinary,
                grbit = ColumndefGrbit.ColumnNotNULL
            }, null, 0, out columnId);

            // ESENT key syntax: a leading "+" marks a column as ascending, a null separates
            // columns and a double null ends the list; the length passed includes those nulls.
            const string arrowOfTimeIndexKeyDefinition = "+TimestampUtcTicks\0+ArrivalOrder\0\0";
            Api.JetCreateIndex(session.SessionId, tableId, "ArrowOfTime", CreateIndexGrbit.IndexPrimary,
                arrowOfTimeIndexKeyDefinition, arrowOfTimeIndexKeyDefinition.Length, density);
        }
    }
}
