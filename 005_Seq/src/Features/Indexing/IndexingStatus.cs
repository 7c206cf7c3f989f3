using Seq.Diagnostics.Status;

namespace Seq.Features.Indexing;

/// <summary>
/// Set by EventStoreIndexer when an index could not be declared, and reset once all are.
/// </summary>
class IndexingStatus : SystemStatusMessageProvider
{
    public override string Name => "Indexing";
}
