using Seq.Engine.Cluster;

namespace Seq.Cluster;

/// <summary>
/// Pairs storage node details with a readable state description, which may be null when a peer
/// reports no status.
/// </summary>
class ClusterNodeInfo
{
    public StorageNodeInfo StorageNodeInfo { get; }
    public string? StateDescription { get; }

    public ClusterNodeInfo(StorageNodeInfo storageNodeInfo, string? stateDescription)
    {
        StorageNodeInfo = storageNodeInfo;
        StateDescription = stateDescription;
    }
}
