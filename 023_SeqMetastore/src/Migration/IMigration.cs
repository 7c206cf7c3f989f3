/*
 * A migration step that changes documents through the given DocumentSession.
 */
namespace Seq.Metastore.Migration;

public interface IMigration
{
    void Apply(DocumentSession session);
}
