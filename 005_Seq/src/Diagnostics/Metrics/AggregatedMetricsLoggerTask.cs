using Seq.Tasks;
using Serilog;

namespace Seq.Diagnostics.Metrics;

/// <summary>
/// Writes a sample of the server's metrics to its log. The server module schedules it at the
/// diagnostics metrics sampling interval.
/// </summary>
class AggregatedMetricsLoggerTask : IServerTask
{
    readonly MetricsLoggerSnapshotBuilder _snapshotBuilder;

    public AggregatedMetricsLoggerTask(MetricsLoggerSnapshotBuilder snapshotBuilder)
    {
        _snapshotBuilder = snapshotBuilder;
    }

    public void Execute(CancellationToken cancel)
    {
        foreach (var evt in _snapshotBuilder.BuildSnapshot())
            Log.Logger.Write(evt);
    }
}
