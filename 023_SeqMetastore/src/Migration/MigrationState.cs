using Seq.Metastore.Documents;

namespace Seq.Metastore.Migration;

/// <summary>
/// Stored under the id "migration-state": the key of each applied migration, with when it was
/// applied.
/// </summary>
public class MigrationState : IIdentifiable
{
    public string? Id { get; set; } = "migration-state";

    public Dictionary<string, DateTime> AppliedMigrations { get; set; } = new();

    /// <summary>
    /// A migration is recorded under its name, as earlier stores recorded it.
    /// </summary>
    public static string GetMigrationKey(MigrationMetadata metadata)
    {
        return metadata.Name;
    }
}
