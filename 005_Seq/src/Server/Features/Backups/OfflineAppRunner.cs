using System.Collections.Generic;
using System.Threading;
using Seq.Engine.Cluster.ActiveComponents;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Inputs;

namespace Seq.Server.Features.Backups;
#nullable enable

/// <summary>
/// An app runner that does nothing, used to disable apps during offline operations such as
/// restoring a backup.
/// </summary>
class OfflineAppRunner: IAppRunner
{
    /// <summary>
    /// Every operation is a no-op so installers can run without touching live app processes.
    /// </summary>
    public void Activate(CancellationToken cancellationToken) { }
    public void UnloadInputs() { }
    public void Deactivate(CancellationToken cancellationToken) { }

    public void Load(string appInstanceId) { }
    public void Unload(string appInstanceId) { }
    public void Reload(string appInstanceId) { }

    public void Invoke(string appInstanceId, Engine.Structured.StructuredEvent evt, IReadOnlyDictionary<string, string>? settingOverrides = null) { }

    /// <summary>
    /// Reports empty metrics: no rate, no input activity, zero count.
    /// </summary>
    public AppInstanceMetrics GetMetrics(string appInstanceId) =>
        new(Engine.Diagnostics.Counters.RateCounter.None,
            InputMetrics.None, InputMetrics.None, 0, false);
}
