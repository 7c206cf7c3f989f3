// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): the handles, column definitions and option flags that the program passes.
namespace Microsoft.Isam.Esent.Interop;

/// <summary>
/// The handle structs here hold no value, so every handle equals its default, whereas in
/// ManagedEsent each one wraps the engine's native handle.
/// </summary>
public struct JET_INSTANCE
{
}

public struct JET_SESID
{
}

public struct JET_DBID
{
}

public struct JET_TABLEID
{
}

public struct JET_COLUMNID
{
}

public enum JET_coltyp
{
    Long,
    DateTime,
    Text,
    LongBinary
}

public enum JET_CP
{
    Unicode
}

public class JET_COLUMNDEF
{
    public JET_coltyp coltyp { get; set; }
    public ColumndefGrbit grbit { get; set; }
    public int cbMax { get; set; }
    public JET_CP cp { get; set; }
}

public enum JET_param
{
    MaxInstances,
    CacheSizeMax,
    MaxTemporaryTables
}

public enum JET_DbInfo
{
    Version,
    SpaceOwned,
    SpaceAvailable,
    Filesize,
    PageSize
}

public enum JET_Move
{
    Previous = -1,
    Next = 1
}

public enum JET_prep
{
    Insert,
    ReplaceNoLock
}

[Flags]
public enum ColumndefGrbit
{
    None = 0,
    ColumnFixed = 1,
    ColumnNotNULL = 2,
    ColumnAutoincrement = 4
}

[Flags]
public enum CreateIndexGrbit
{
    None = 0,
    IndexUnique = 1,
    IndexPrimary = 2
}

[Flags]
public enum CreateDatabaseGrbit
{
    None = 0
}

[Flags]
public enum AttachDatabaseGrbit
{
    None = 0
}

[Flags]
public enum OpenDatabaseGrbit
{
    None = 0
}

[Flags]
public enum OpenTableGrbit
{
    None = 0
}

[Flags]
public enum CommitTransactionGrbit
{
    None = 0,
    LazyFlush = 1
}

[Flags]
public enum MakeKeyGrbit
{
    None = 0,
    NewKey = 1
}

[Flags]
public enum SeekGrbit
{
    SeekEQ = 1,
    SeekLT = 2,
    SeekGE = 4,
    SeekGT = 8
}

[Flags]
public enum MoveGrbit
{
    None = 0
}

[Flags]
public enum SetIndexRangeGrbit
{
    None = 0,
    RangeInclusive = 1,
    RangeUpperLimit = 2
}
