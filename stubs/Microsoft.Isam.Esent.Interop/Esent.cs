// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here). Nothing is stored: opening an instance, a session or anything inside one throws the
// error below.
namespace Microsoft.Isam.Esent.Interop;

static class Esent
{
    public static Exception Unsupported() => new PlatformNotSupportedException(
        "ESENT is a Windows database engine: ESENT stores (older Seq storage and metastore files) can't be opened on this platform.");
}
