/*
 * Reports a warning status while clustering is enabled and no other node's storage is up to date
 * or within the data age warning threshold. A node that is not clustered is always healthy.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Config;
using Seq.Diagnostics.Status;
using Seq.Features.Settings;
using Serilog.Events;

namespace Seq.Cluster;

/// <summary>
/// A clustered node is healthy while another node in the cluster is up to date, or holds data
/// no older than the configured data age warning threshold.
/// </summary>
sealed class ClusterHealth : ISystemStatusMessageProvider
{
    readonly ISeqNode _seqNode;
    readonly SystemSettings _settings;
    readonly SeqClusterConfig _clusterConfig;

    public ClusterHealth(ISeqNode seqNode, SystemSettings settings, SeqClusterConfig clusterConfig)
    {
        _seqNode = seqNode;
        _settings = settings;
        _clusterConfig = clusterConfig;
    }

    string ISystemStatusMessageProvider.Name => "Cluster health";

    public bool IsHealthy
    {
        get
        {
            if (!_clusterConfig.IsEnabled)
                return true;

            // The threshold setting is read on every check, so a changed value applies to the next
            // check. For example, 30000 ms gives a 30-second limit.
            var threshold = TimeSpan.FromMilliseconds(_settings.Current.DataAgeWarningThresholdMilliseconds);
            // The node's own entry is excluded, so a cluster whose only storage node is this one
            // is never healthy.
            return _seqNode.GetNodeInfo()
                .Select(n => n.StorageNodeInfo)
                .Any(n => n.Id != _seqNode.NodeId && (n.IsUpToDate || n.DataAge <= threshold));
        }
    }

    /// <summary>
    /// No message is produced while healthy; the return value says whether one was.
    /// </summary>
    public bool TryGetSystemStatusMessage([MaybeNullWhen(false)] out SystemStatusMessage systemStatusMessage)
    {
        if (IsHealthy)
        {
            systemStatusMessage = null;
            return false;
        }

        systemStatusMessage = new SystemStatusMessage(LogEventLevel.Warning, "Seq is running in a clustered configuration but no up-to-date follower node exists.");
        return true;
    }
}
