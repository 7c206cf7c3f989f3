/*
 * An app runner that does nothing: every lifecycle, load and invoke call is ignored, and metrics
 * come back empty. BackupReader passes it to the package installer so hosted app packages can be
 * reinstalled during a restore without loading or running any app.
 */
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Features.Apps.Runner;
using Seq.Engine.Diagnostics.Counters;
using Seq.Features.Inputs;
using Seq.Engine.Structured;

namespace Seq.Features.Backups;

class OfflineAppRunner : IAppRunner
{
    public void Activate(CancellationToken cancellationToken)
    {
        // Noop
    }

    public void UnloadInputs()
    {
        // Noop
    }

    public void Deactivate(CancellationToken cancellationToken)
    {
        // Noop
    }

    public void Load(string appInstanceId)
    {
        // Noop
    }

    public void Unload(string appInstanceId)
    {
        // Noop
    }

    public void Reload(string appInstanceId)
    {
        // Noop
    }

    public void Invoke(string appInstanceId, StructuredEvent evt, IReadOnlyDictionary<string, string> settingOverrides = null)
    {
        // Noop
    }

    /// <summary>
    /// Returns the None rate counters and input metrics, with the numeric argument 0 and the flag
    /// false, so callers always get a metrics object rather than null.
    /// </summary>
    public AppInstanceMetrics GetMetrics(string appInstanceId)
    {
        return new AppInstanceMetrics(
            RateCounter.None,
            RateCounter.None,
            InputMetrics.None,
            InputMetrics.None,
            0,
            false);
    }
}
