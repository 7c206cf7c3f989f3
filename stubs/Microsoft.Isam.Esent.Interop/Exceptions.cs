// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): the errors that the program catches. Nothing here raises them.
namespace Microsoft.Isam.Esent.Interop;

public class EsentObjectNotFoundException : Exception
{
}

public class EsentRecordDeletedException : Exception
{
}

public class EsentWriteConflictException : Exception
{
}
