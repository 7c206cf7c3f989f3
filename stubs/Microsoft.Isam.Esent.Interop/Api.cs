// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): the calls that the program makes. System parameters are accepted and have no effect;
// every call on a session throws PlatformNotSupportedException.
using System.Text;

namespace Microsoft.Isam.Esent.Interop;

public static class Api
{
    /// <summary>
    /// The real Microsoft.Isam.Esent.Interop Api sets the parameter on the instance and throws
    /// EsentErrorException when ESENT rejects it; this one ignores every argument, so no value is
    /// ever checked.
    /// </summary>
    public static void JetSetSystemParameter(JET_INSTANCE instance, JET_SESID sesid, JET_param paramid, int paramValue, string? paramString)
    {
    }

    /// <summary>
    /// The real call creates the database file and returns its id in dbid; here nothing is created
    /// and the call throws before dbid is set.
    /// </summary>
    public static void JetCreateDatabase(JET_SESID sesid, string database, string? connect, out JET_DBID dbid, CreateDatabaseGrbit grbit) => throw Esent.Unsupported();

    public static void JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit) => throw Esent.Unsupported();

    public static void JetOpenDatabase(JET_SESID sesid, string database, string? connect, out JET_DBID dbid, OpenDatabaseGrbit grbit) => throw Esent.Unsupported();

    public static void JetGetDatabaseInfo(JET_SESID sesid, JET_DBID dbid, out int value, JET_DbInfo infoLevel) => throw Esent.Unsupported();

    public static void JetCreateTable(JET_SESID sesid, JET_DBID dbid, string table, int pages, int density, out JET_TABLEID tableid) => throw Esent.Unsupported();

    public static void JetDeleteTable(JET_SESID sesid, JET_DBID dbid, string table) => throw Esent.Unsupported();

    public static void JetAddColumn(JET_SESID sesid, JET_TABLEID tableid, string column, JET_COLUMNDEF columndef, byte[]? defaultValue, int defaultValueSize, out JET_COLUMNID columnid) => throw Esent.Unsupported();

    public static void JetCreateIndex(JET_SESID sesid, JET_TABLEID tableid, string indexName, CreateIndexGrbit grbit, string keyDescription, int keyDescriptionLength, int density) => throw Esent.Unsupported();

    public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static void JetSetCurrentIndex(JET_SESID sesid, JET_TABLEID tableid, string index) => throw Esent.Unsupported();

    public static void JetDelete(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static void MakeKey(JET_SESID sesid, JET_TABLEID tableid, long data, MakeKeyGrbit grbit) => throw Esent.Unsupported();

    public static void MakeKey(JET_SESID sesid, JET_TABLEID tableid, string data, Encoding encoding, MakeKeyGrbit grbit) => throw Esent.Unsupported();

    public static bool TrySeek(JET_SESID sesid, JET_TABLEID tableid, SeekGrbit grbit) => throw Esent.Unsupported();

    public static bool TrySetIndexRange(JET_SESID sesid, JET_TABLEID tableid, SetIndexRangeGrbit grbit) => throw Esent.Unsupported();

    public static void ResetIndexRange(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static bool TryMove(JET_SESID sesid, JET_TABLEID tableid, JET_Move move, MoveGrbit grbit) => throw Esent.Unsupported();

    public static bool TryMoveFirst(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static bool TryMoveLast(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static bool TryMoveNext(JET_SESID sesid, JET_TABLEID tableid) => throw Esent.Unsupported();

    public static byte[] RetrieveColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw Esent.Unsupported();

    public static long? RetrieveColumnAsInt64(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw Esent.Unsupported();

    public static uint? RetrieveColumnAsUInt32(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw Esent.Unsupported();

    public static string? RetrieveColumnAsString(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, Encoding encoding) => throw Esent.Unsupported();

    public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, long data) => throw Esent.Unsupported();

    public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, uint data) => throw Esent.Unsupported();

    public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, DateTime data) => throw Esent.Unsupported();

    public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, byte[] data) => throw Esent.Unsupported();

    public static void SetColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid, string data, Encoding encoding) => throw Esent.Unsupported();
}
