/*
 * Exposes a document's id, which Store and Remove require to be non-null.
 */
namespace Seq.Metastore.Documents;

public interface IIdentifiable
{
    string? Id { get; }
}
