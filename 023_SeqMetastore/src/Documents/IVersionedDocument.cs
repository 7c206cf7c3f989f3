namespace Seq.Metastore.Documents;

/// <summary>
/// A document whose Version the store raises on every Store, so that a stale copy can be detected.
/// </summary>
public interface IVersionedDocument
{
    int Version { get; set; }
}
