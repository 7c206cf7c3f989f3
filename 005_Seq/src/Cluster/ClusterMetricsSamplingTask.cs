/*
 * Samples native storage metrics from the event store diagnostics and hands them to the shared
 * ClusterNodeMetricsCounters, which turn running byte totals into rates; it runs as a registered
 * server task.
 */
using System.Threading;
using Seq.Engine.Events;
using Seq.Server.Tasks;

namespace Seq.Cluster;

[ServerTask("Sample cluster node metrics", 7000)]
class ClusterMetricsSamplingTask : IServerTask
{
    readonly Engine.Events.IEventStoreDiagnostics _rawStorage;
    readonly IClusterNode _clusterNode;
    readonly ClusterNodeMetricsCounters _counters;

    public ClusterMetricsSamplingTask(IEventStoreDiagnostics rawStorage, IClusterNode clusterNode, ClusterNodeMetricsCounters counters)
    {
        _rawStorage = rawStorage;
        _clusterNode = clusterNode;
        _counters = counters;
    }
    
    public void Execute(CancellationToken cancel)
    {
        // Role is checked on every run, so a node that stays standalone never updates the
        // counters.
        if (_clusterNode.Role == ClusterNodeRole.Standalone) return;
        
        var metrics = _rawStorage.QueryMetrics(cancel);
        _counters.Update(metrics.NativeStorageMetrics);
    }
}
