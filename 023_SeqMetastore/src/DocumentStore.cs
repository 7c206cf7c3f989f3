using Seq.Metastore.Migration;

namespace Seq.Metastore;

/// <summary>
/// A metastore: opens sessions over its documents and applies migrations once each.
/// </summary>
public abstract class DocumentStore : IDisposable
{
    /// <summary>
    /// Applies, in ascending order, the migrations not yet recorded in the migration state.
    /// </summary>
    public abstract void Migrate(MigrationList migrations);

    public abstract DocumentSession BeginSession();

    public abstract MigrationState ExportMigrationState();

    public virtual bool CanImportMigrationState => true;

    public abstract void ImportMigrationState(MigrationState migrationState);

    public abstract void Dispose();
}
