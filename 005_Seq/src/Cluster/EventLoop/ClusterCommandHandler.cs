/*
 * Runs a single loop that applies cluster role commands to this node's subsystems, one at a time.
 * Each command is polled from the queue and dispatched by type to a handler. The handler drives
 * native storage, the replicated document store, the API proxy, the active components, settings
 * and authentication in a fixed order. A command is acknowledged with EndReceive only after its
 * handler returns. Any exception stops the process through Program.Terminate, with the last
 * command given for context, and TakeOffline ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Documents;
using Seq.Cluster.Integration;
using Seq.Cluster.StateMachine;
using Seq.Cluster.StateMachine.Commands;
using Seq.Engine.Cluster;
using Seq.Engine.Time;
using Seq.Features.Settings;
using Seq.Web.Authentication;
using Seq.Web.Security;
using Serilog;

namespace Seq.Cluster.EventLoop;

sealed class ClusterCommandHandler
{
    readonly Lazy<SystemSettings> _settings;
    readonly IClusterCommandQueue _publisher;
    readonly IClusterNodeShutdownController _clusterNodeShutdownController;
    readonly ClusterNodeActiveComponents _activeComponents;
    readonly ReplicatedDocumentStore _documentStore;
    readonly NativeStorage _nativeStorage;
    readonly ClusterApiProxy _clusterApiProxy;
    readonly ServerStatus _serverStatus;
    readonly IClock _clock;
    readonly AspNetCoreDataProtection _aspNetCoreDataProtection;
    readonly Lazy<SeqOidcAuthenticationScheme> _oidc;
    readonly ILogger _log = Log.ForContext<ClusterCommandHandler>();

    /// <summary>
    /// While the queue is empty, a newly queued command can wait up to about 100 ms before it is
    /// handled.
    /// </summary>
    static readonly TimeSpan QueueCheckInterval = TimeSpan.FromMilliseconds(100);

    public ClusterCommandHandler(
        Lazy<SystemSettings> settings,
        IClusterCommandQueue publisher,
        IClusterNodeShutdownController clusterNodeShutdownController,
        ClusterNodeActiveComponents activeComponents,
        ReplicatedDocumentStore documentStore,
        NativeStorage nativeStorage,
        ClusterApiProxy clusterApiProxy,
        ServerStatus serverStatus,
        IClock clock,
        AspNetCoreDataProtection aspNetCoreDataProtection,
        Lazy<SeqOidcAuthenticationScheme> oidc)
    {
        _settings = settings;
        _publisher = publisher;
        _clusterNodeShutdownController = clusterNodeShutdownController;
        _activeComponents = activeComponents;
        _documentStore = documentStore;
        _nativeStorage = nativeStorage;
        _clusterApiProxy = clusterApiProxy;
        _serverStatus = serverStatus;
        _clock = clock;
        _aspNetCoreDataProtection = aspNetCoreDataProtection;
        _oidc = oidc;
    }
    
    public async Task RunAsync()
    {
        // This is declared outside the try so the failure log can name the command that was being
        // handled when the exception was thrown.
        ClusterCommand? lastCommand = null;
        try
        {
            for (;;)
            {
                if (_publisher.TryBeginReceive(out var command))
                {
                    lastCommand = command;
                    _log.Information("Handling {@Command}", command);
                    switch (command)
                    {
                        case ActivateCommand:
                            Activate();
                            break;
                        
                        case DeactivateCommand:
                            Deactivate();
                            break;
                        
                        case DemoteCommand:
                            Demote();
                            break;
                        
                        case FlushCommand:
                            await FlushAsync();
                            break;
                        
                        case FollowCommand { Leader: var leader }:
                            Follow(leader);
                            break;
                        
                        case PromoteCommand:
                            await PromoteAsync();
                            break;
                        
                        case StopFollowingCommand:
                            StopFollowing();
                            break;
                        
                        case TakeOfflineCommand:
                            TakeOffline();
                            // This returns instead of breaking, so the offline command never
                            // reaches EndReceive and the loop stops.
                            return;
                        
                        default:
                            // Unknown command types are fatal, because the throw reaches the outer
                            // catch.
                            throw new InvalidOperationException("Unrecognized command.");
                    }

                    // This is reached only when the handler succeeds, so a command whose handler
                    // throws is never ended.
                    _publisher.EndReceive(command);
                }
                else
                {
                    await _clock.DelayAsync(QueueCheckInterval);
                }
            }
        }
        catch (Exception ex)
        {
            Program.Terminate(ex, "Cluster command handler failed; last command was {@Command}", lastCommand);
        }
    }

    void Activate()
    {
        _nativeStorage.EnableWrites();
        _activeComponents.Activate(CancellationToken.None);
    }

    /// <summary>
    /// Writers stop before native storage stops accepting writes, and readers stop last.
    /// </summary>
    void Deactivate()
    {
        _activeComponents.DeactivateWriters();
        _nativeStorage.DisableWrites(CancellationToken.None);
        _activeComponents.DeactivateReaders();
    }

    /// <summary>
    /// The document store goes read-only first, which cancels the write tokens held by open leader
    /// sessions, and then native storage stops leading.
    /// </summary>
    void Demote()
    {
        _documentStore.DisableWrites();
        _nativeStorage.StopLeading();
    }

    async Task FlushAsync()
    {
        // For example, a target of 3 replicas waits until 2 followers are up to date, polling
        // every 10 ms. A target of 1 or less reports the flush complete at once. The wait has no
        // timeout, so the command stays in progress until the followers catch up.
        var targetReplicaCount = _settings.Value.Current.TargetReplicaCount;
        if (targetReplicaCount > 1)
        {
            var minimumUpToDateFollowers = targetReplicaCount - 1;
            _log.Information("Waiting for {MinimumUpToDate} other node(s) to become up-to-date", minimumUpToDateFollowers);
            while (!_nativeStorage.AreFollowersUpToDate(minimumUpToDateFollowers))
            {
                await _clock.DelayAsync(TimeSpan.FromMilliseconds(10));        
            }
        }
        
        _clusterNodeShutdownController.FlushCompleted();
    }
    
    void Follow(Leader leader)
    {
        // The proxy is pointed at the new leader before storage starts following it.
        _clusterApiProxy.Enable(leader.NodeId);
        _nativeStorage.Follow(leader.NodeId);
    }

    async Task PromoteAsync()
    {
        // The order matters. Storage is promoted first. Cached settings are then invalidated so
        // they are read again. Next, the document store migrates and loads its cache.
        // Data-protection keys and OIDC settings are reloaded after that, and the API proxy is
        // turned off last.
        _nativeStorage.Promote();
        _settings.Value.Invalidate();
        _documentStore.EnableWrites();
        _aspNetCoreDataProtection.ReloadKeys();
        await _oidc.Value.ApplySettings();
        _clusterApiProxy.Disable();
    }

    void StopFollowing()
    {
        // This mirrors Follow in the same order, but passes no leader id to the proxy.
        _clusterApiProxy.Enable(null);
        _nativeStorage.StopFollowing();
    }
    
    void TakeOffline()
    {
        // The server is marked unavailable before the exit is requested.
        _serverStatus.SetUnavailable("The cluster node has been taken offline.");
        _clusterNodeShutdownController.Exit();
    }
}
