/*
 * Periodically hands the storage engine's native metrics to the node counters, so byte totals
 * become per-sample deltas.
 */
using Seq.Config;
using Seq.Engine.Events;
using Seq.Tasks;

namespace Seq.Cluster.Diagnostics;

[ServerTask("Sample cluster node metrics", 7000, false, false)]
sealed class ClusterMetricsSamplingTask(
    SeqClusterConfig config,
    IEventStoreDiagnostics rawStorage,
    ClusterNodeMetricsCounters counters)
    : IServerTask
{
    readonly bool _isClustered = config.IsEnabled;

    public void Execute(CancellationToken cancel)
    {
        // This is read once at construction, so non-clustered nodes never sample.
        if (!_isClustered)
            return;

        var metrics = rawStorage.QueryMetrics(cancel);
        counters.Update(metrics.NativeStorageMetrics);
    }
}
