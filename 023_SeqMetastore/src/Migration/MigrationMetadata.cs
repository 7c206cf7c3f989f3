namespace Seq.Metastore.Migration;

/// <summary>
/// Filled from a migration's <see cref="MigrationAttribute"/>.
/// </summary>
public class MigrationMetadata
{
    public int Order { get; set; }
    public string Name { get; set; } = "";
}
