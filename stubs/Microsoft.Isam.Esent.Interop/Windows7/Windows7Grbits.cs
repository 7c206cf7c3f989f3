// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): the attach option added in a later engine version.
namespace Microsoft.Isam.Esent.Interop.Windows7;

public static class Windows7Grbits
{
    public const AttachDatabaseGrbit EnableAttachDbBackgroundMaintenance = (AttachDatabaseGrbit)1;
}
