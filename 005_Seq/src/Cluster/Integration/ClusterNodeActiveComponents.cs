/*
 * Starts and stops the node's leader-side components, each held lazily so it is built only when
 * first used. Activate brings them up one after another and stops early if the token is cancelled.
 * Deactivation is split into a writer phase and a reader phase, so a caller can stop writes
 * elsewhere in between. Deactivation touches only components that were already created.
 */
using System;
using System.Threading;
using Seq.Engine.Broadcast;
using Seq.Features.Telemetry;
using Seq.Features.Alerting;
using Seq.Features.Apps.Inputs;
using Seq.Features.Apps.Runner;
using Seq.Tasks;
using Serilog;

namespace Seq.Cluster.Integration;

sealed class ClusterNodeActiveComponents
{
    readonly Lazy<BroadcastChannel> _broadcast;
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<TaskRunner> _taskRunner;
    readonly Lazy<TelemetryController> _telemetryController;
    readonly Lazy<InputChannel> _inputChannel;
    readonly Lazy<AlertProcessor> _alertProcessor;

    public ClusterNodeActiveComponents(
        Lazy<IAppRunner> appRunner,
        Lazy<TaskRunner> taskRunner,
        Lazy<AlertProcessor> alertProcessor,
        Lazy<TelemetryController> telemetryController,
        Lazy<InputChannel> inputChannel,
        Lazy<BroadcastChannel> broadcast)
    {
        _appRunner = appRunner;
        _taskRunner = taskRunner;
        _alertProcessor = alertProcessor;
        _telemetryController = telemetryController;
        _inputChannel = inputChannel;
        _broadcast = broadcast;

        // Follower tasks always need to be running, even if this node is just a follower.
        _taskRunner.Value.ActivateFollowerTasks();
    }

    /// <summary>
    /// The order is broadcast, telemetry, input channel, app runner, task runner, then alert
    /// processor. A cancellation between steps leaves the earlier components active.
    /// </summary>
    public void Activate(in CancellationToken cancel)
    {
        if (cancel.IsCancellationRequested) return;
        _broadcast.Value.Activate(cancel);
        
        if (cancel.IsCancellationRequested) return;
        _telemetryController.Value.Activate(cancel);
        
        if (cancel.IsCancellationRequested) return;
        _inputChannel.Value.Activate(cancel);
        
        if (cancel.IsCancellationRequested) return;
        _appRunner.Value.Activate(cancel);
        
        if (cancel.IsCancellationRequested) return;
        _taskRunner.Value.Activate(cancel);
        
        if (cancel.IsCancellationRequested) return;
        _alertProcessor.Value.Activate(cancel);
    }

    public void DeactivateWriters()
    {
        // Checking IsValueCreated avoids building a component just to deactivate it. The
        // constructor creates the task runner, so the task runner is always deactivated here.
        if (_taskRunner.IsValueCreated)
            _taskRunner.Value.Deactivate(CancellationToken.None);
        
        // The app runner only unloads its inputs here; its full deactivation waits for
        // DeactivateReaders.
        if (_appRunner.IsValueCreated)
            _appRunner.Value.UnloadInputs();
        
        if (_inputChannel.IsValueCreated)
            _inputChannel.Value.Deactivate(CancellationToken.None);
    }

    public void DeactivateReaders()
    {
        if (_broadcast.IsValueCreated)
            _broadcast.Value.Deactivate(CancellationToken.None);
        
        if (_appRunner.IsValueCreated)
            _appRunner.Value.Deactivate(CancellationToken.None);

        if (_alertProcessor.IsValueCreated)
            _alertProcessor.Value.Deactivate(CancellationToken.None);

        if (_telemetryController.IsValueCreated)
            _telemetryController.Value.Deactivate(CancellationToken.None);
    }
}
