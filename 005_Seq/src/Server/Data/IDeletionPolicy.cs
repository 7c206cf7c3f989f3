/*
 * Decides whether a document may be deleted, giving a reason and an action to apply.
 */
using System;

namespace Seq.Server.Data
{
    public interface IDeletionPolicy<in TDocument>
        where TDocument : Document
    {
        bool CanDelete(TDocument document, out string? reason, out Action apply);
    }
}
