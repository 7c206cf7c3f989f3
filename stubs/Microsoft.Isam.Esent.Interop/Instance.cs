// Stand-in for Microsoft.Isam.Esent.Interop (ESENT, a Windows database engine that does not run
// here): an instance takes its parameters, but initialising it, or opening a session, table,
// transaction or update, throws PlatformNotSupportedException.
namespace Microsoft.Isam.Esent.Interop;

/// <summary>
/// Settings are only stored here, whereas ManagedEsent passes each one to the engine as soon as it
/// is set.
/// </summary>
public class InstanceParameters
{
    public bool CircularLog { get; set; }
    public string? SystemDirectory { get; set; }
    public string? LogFileDirectory { get; set; }
    public string? AlternateDatabaseRecoveryDirectory { get; set; }
    public string? TempDirectory { get; set; }
    public int MaxSessions { get; set; }
    public int MaxVerPages { get; set; }
    public int MaxTemporaryTables { get; set; }
}

public class Instance : IDisposable
{
    /// <summary>
    /// Only the null check runs: no engine instance is created, unlike in ManagedEsent, and Dispose
    /// frees nothing.
    /// </summary>
    public Instance(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
    }

    public InstanceParameters Parameters { get; } = new();

    public void Init() => throw Esent.Unsupported();

    public void Dispose()
    {
    }
}

public class Session : IDisposable
{
    public Session(Instance instance)
    {
        ArgumentNullException.ThrowIfNull(instance);
        throw Esent.Unsupported();
    }

    public JET_SESID JetSesid { get; }

    public static implicit operator JET_SESID(Session session) => session.JetSesid;

    public void Dispose()
    {
    }
}

public class Table : IDisposable
{
    public Table(JET_SESID sesid, JET_DBID dbid, string name, OpenTableGrbit grbit) => throw Esent.Unsupported();

    public JET_TABLEID JetTableid { get; }

    public static implicit operator JET_TABLEID(Table table) => table.JetTableid;

    public void Dispose()
    {
    }
}

public class Transaction : IDisposable
{
    public Transaction(JET_SESID sesid) => throw Esent.Unsupported();

    public void Commit(CommitTransactionGrbit grbit) => throw Esent.Unsupported();

    public void Dispose()
    {
    }
}

public class Update : IDisposable
{
    public Update(JET_SESID sesid, JET_TABLEID tableid, JET_prep prep) => throw Esent.Unsupported();

    public void Save() => throw Esent.Unsupported();

    public void Dispose()
    {
    }
}
