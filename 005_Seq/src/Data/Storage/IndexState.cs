/*
 * A single document, stored under CurrentIndexStateId, that lists the IndexIds of indexes failing
 * to build.
 */
using Seq.Metastore;

namespace Seq.Data.Storage;

public class IndexState : Document
{
    public const string CurrentIndexStateId = "indexstate-current";

    [Obsolete("Persistence constructor")]
    public IndexState()
    {
        // Starting with an empty array lets IsIndexFailing return false on a bare instance instead
        // of failing on a null array.
        IndexesFailingToBuild = [];
    }

    public IndexState(Guid[] indexesFailingToBuild)
    {
        Id = CurrentIndexStateId;
        IndexesFailingToBuild = indexesFailingToBuild;
    }

    public Guid[] IndexesFailingToBuild { get; set; }

    public bool IsIndexFailing(Guid indexId) => IndexesFailingToBuild.Contains(indexId);
}
