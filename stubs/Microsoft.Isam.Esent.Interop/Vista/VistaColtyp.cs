// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): the column types added in a later engine version.
namespace Microsoft.Isam.Esent.Interop.Vista;

public static class VistaColtyp
{
    public const JET_coltyp UnsignedLong = (JET_coltyp)(-1);
    public const JET_coltyp LongLong = (JET_coltyp)(-2);
}
