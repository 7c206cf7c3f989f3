/*
 * Holds a migration's required name and its position in order.
 */
namespace Seq.Migration.Documents;

public class MigrationMetadata
{
    public int Order { get; set; }
    public required string Name { get; set; }
}
