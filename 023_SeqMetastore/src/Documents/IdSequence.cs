namespace Seq.Metastore.Documents;

/// <summary>
/// The stored sequence from which a document store issues ids; backups carry it so that a
/// restored store keeps issuing ids beyond the restored ones.
/// </summary>
public sealed class IdSequence
{
}
