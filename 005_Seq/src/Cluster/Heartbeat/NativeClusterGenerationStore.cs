using System;
using Seq.Engine.Cluster;

namespace Seq.Cluster.Heartbeat;

/// <summary>
/// Reads the node id and cluster generation from native storage.
/// </summary>
sealed class NativeClusterGenerationStore : IClusterGenerationStore
{
    readonly NativeStorage _nativeStorage;

    public NativeClusterGenerationStore(NativeStorage nativeStorage)
    {
        _nativeStorage = nativeStorage ?? throw new ArgumentNullException(nameof(nativeStorage));
    }

    public Guid NodeId => _nativeStorage.NodeId;

    public long SnapshotClusterGeneration() => _nativeStorage.SnapshotClusterGeneration();
}
