/*
 * Produces a warning status message when this node leads a cluster but no follower has synced
 * recently. Role and node list are read from the injected IClusterNode on each call, so the answer
 * reflects the current cluster state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Server.Features.Diagnostics.ServerStatus;
using Serilog.Events;
using Seq.Engine.Cluster;

namespace Seq.Cluster;

class ClusterStatusMessageProvider : IServerStatusMessageProvider
{
    static readonly TimeSpan SyncTimeWarningThreshold = TimeSpan.FromMinutes(10);
    readonly IClusterNode _clusterNode;

    public ClusterStatusMessageProvider(IClusterNode clusterNode)
    {
        _clusterNode = clusterNode;
    }

    public bool TryGetServerStatusMessage([MaybeNullWhen(false)] out ServerStatusMessage serverStatusMessage)
    {
        // Standalone and follower nodes never report a message.
        if (_clusterNode.Role != ClusterNodeRole.Leader)
        {
            serverStatusMessage = null;
            return false;
        }

        var nodes = _clusterNode.GetClusterNodes();
        // Keeps only nodes in Following state that have a known sync time, then picks the one with
        // the smallest TimeSinceLastSync; MinBy yields null when none qualify.
        var upToDateFollower = nodes.Where(n => n.StorageNodeInfo.State == StorageNodeState.Following && n.StorageNodeInfo.TimeSinceLastSync.HasValue)
            .MinBy(n => n.StorageNodeInfo.TimeSinceLastSync);

        // A follower last synced 12 minutes ago triggers the warning, while one at 9 minutes or
        // exactly 10 does not.
        if (upToDateFollower is null || upToDateFollower.StorageNodeInfo.TimeSinceLastSync > SyncTimeWarningThreshold)
        {
            serverStatusMessage = new ServerStatusMessage(LogEventLevel.Warning, "Seq is running in a clustered configuration but no up-to-date follower node exists.");
            return true;
        }
            
        serverStatusMessage = null;
        return false;
    }
}
