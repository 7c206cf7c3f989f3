/*
 * Starts and stops the server's background services in a fixed order and follows the node's
 * cluster role. Every service is held lazily, so it is created only when first started. A follower
 * node registers as a node state listener and defers start-up until OnPromoted. A lock-guarded
 * flag lets the start sequence run at most once across Start and promotion. Draining stops writers
 * before readers and touches only services that were already created.
 */
using System;
using System.Threading;
using Seq.Cluster;
using Seq.Engine.Broadcast;
using Seq.Server.Features.Alerting;
using Seq.Server.Features.Apps.Inputs;
using Seq.Server.Features.Apps.Runner;
using Seq.Server.Features.Telemetry;
using Seq.Server.Tasks;
using Seq.Server.Web.Authentication;
using Serilog;

namespace Seq.Server.ServiceProcess;

class SystemServices : INodeStateListener
{
    readonly Lazy<BroadcastChannel> _broadcast;
    readonly Lazy<SeqOidcAuthenticationScheme> _oidc;
    
    readonly Lazy<IClusterNode> _clusterNode;
    readonly Lazy<IAppRunner> _appRunner;
    readonly Lazy<TaskRunner> _taskRunner;
    readonly Lazy<AlertProcessor> _alertProcessor;
    readonly Lazy<TelemetryController> _telemetryController;
    readonly Lazy<InputChannel> _inputChannel;

    /// <summary>
    /// Set under _sync before any service starts; it stays true even if the sequence is later cut
    /// short by cancellation.
    /// </summary>
    bool _started;
    readonly object _sync = new object();

    public SystemServices(Lazy<IClusterNode> clusterNode, Lazy<IAppRunner> appRunner, Lazy<TaskRunner> taskRunner,
        Lazy<AlertProcessor> alertProcessor, Lazy<TelemetryController> telemetryController, Lazy<InputChannel> inputChannel,
        Lazy<BroadcastChannel> broadcast,
        Lazy<SeqOidcAuthenticationScheme> oidc)
    {
        _clusterNode = clusterNode;
        _appRunner = appRunner;
        _taskRunner = taskRunner;
        _alertProcessor = alertProcessor;
        _telemetryController = telemetryController;
        _inputChannel = inputChannel;
        _broadcast = broadcast;
        _oidc = oidc;
    }

    public void Start(in CancellationToken cancel)
    {
        // The listener is registered before the role check, so a node that starts as a follower
        // still receives OnPromoted later.
        _clusterNode.Value.AddNodeStateListener(this);
        
        if (_clusterNode.Value.Role == ClusterNodeRole.Follower)
        {
            Log.Information("Node is in the follower role, suspending system service start-up");
            return;
        }
        
        StartServices(false, cancel);
    }

    void StartServices(bool isFailingOver, in CancellationToken cancel)
    {
        lock (_sync)
        {
            // A second call, such as a promotion after a normal start, returns here without
            // starting anything twice.
            if (_started)
                return;
            _started = true;
        }

        if (isFailingOver)
            Log.Information("Starting system services on fail-over");
        
        if (cancel.IsCancellationRequested) return;
        // OIDC settings are applied first and waited on; Task.Wait with the token throws
        // OperationCanceledException if cancellation comes during the wait.
        _oidc.Value.ApplySettings().Wait(cancel);

        // Cancellation is checked before each step, so a cancelled start leaves later services
        // unstarted, and the flag set above stops a retry from starting them.
        if (cancel.IsCancellationRequested) return;
        _broadcast.Value.Start();

        if (cancel.IsCancellationRequested) return;
        _telemetryController.Value.Start();

        if (cancel.IsCancellationRequested) return;
        _inputChannel.Value.Start();

        if (cancel.IsCancellationRequested) return;
        _appRunner.Value.Start();

        if (cancel.IsCancellationRequested) return;
        _taskRunner.Value.Start();

        if (cancel.IsCancellationRequested) return;
        _alertProcessor.Value.Start();
    }

    public void Stop()
    {
        OnDrainWriters();
        OnDrainReaders();
    }

    public void OnPromoted()
    {
        // Promotion passes the default token, which is never cancelled, so all steps run.
        StartServices(true, default);
    }
    
    /// <summary>
    /// IsValueCreated checks keep the drain from creating a service only to stop it.
    /// </summary>
    public void OnDrainWriters()
    {
        if (_taskRunner.IsValueCreated)
            _taskRunner.Value.Stop();
        
        if (_appRunner.IsValueCreated)
            _appRunner.Value.UnloadInputs();
        
        if (_inputChannel.IsValueCreated)
            _inputChannel.Value.Stop();
    }
    
    public void OnDrainReaders()
    {
        if (_broadcast.IsValueCreated)
            _broadcast.Value.Stop();

        if (_appRunner.IsValueCreated)
            _appRunner.Value.Stop();
    }
}
