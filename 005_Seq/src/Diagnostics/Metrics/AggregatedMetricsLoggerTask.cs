using Seq.Tasks;
using Serilog;

namespace Seq.Diagnostics.Metrics;

/// <summary>
/// Writes each metrics snapshot to the server's log: one event for each set of metric attributes.
/// </summary>
class AggregatedMetricsLoggerTask : IServerTask
{
    readonly ILogger _log = Log.ForContext<AggregatedMetricsLoggerTask>();
    readonly MetricsLoggerSnapshotBuilder _snapshotBuilder;

    public AggregatedMetricsLoggerTask(MetricsLoggerSnapshotBuilder snapshotBuilder)
    {
        _snapshotBuilder = snapshotBuilder;
    }

    public void Execute(CancellationToken cancel)
    {
        foreach (var logEvent in _snapshotBuilder.BuildSnapshot())
            _log.Write(logEvent);
    }
}
