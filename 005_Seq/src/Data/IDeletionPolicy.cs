/*
 * Decides if a document may be deleted under a plan; reason is non-null whenever CanDelete returns
 * false.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Metastore;

namespace Seq.Data;

public interface IDeletionPolicy<in TDocument> where TDocument : Document
{
    bool CanDelete(TDocument document, DeletionPlan plan, [NotNullWhen(false)] out string? reason);
}
