/*
 * Pairs a storage node's details with a readable state description, which is null when none is
 * known.
 */
using Seq.Engine.Cluster;

namespace Seq.Cluster;

class SeqNodeInfo
{
    public StorageNodeInfo StorageNodeInfo { get; }
    public string? StateDescription { get; }

    public SeqNodeInfo(StorageNodeInfo storageNodeInfo, string? stateDescription)
    {
        StorageNodeInfo = storageNodeInfo;
        StateDescription = stateDescription;
    }
}
