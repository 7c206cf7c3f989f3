/*
 * Runs a node in clustered mode: the constructor builds one ClusterMonitor and shares it between a
 * heartbeat loop and a command handler, and RunAsync marks the server available before running
 * both loops concurrently. The handler gets this object as its shutdown controller, so its
 * FlushCompleted and Exit calls come back here: the first notifies the monitor, the second cancels
 * the heartbeat. Take-offline requests are also forwarded to the monitor.
 */
using Seq.Cluster.ApiProxy;
using Seq.Cluster.Documents;
using Seq.Cluster.EventLoop;
using Seq.Cluster.Heartbeat;
using Seq.Cluster.Integration;
using Seq.Cluster.Membership;
using Seq.Cluster.StateMachine;
using Seq.Config;
using Seq.Engine.Cluster;
using Seq.Engine.Time;
using Seq.Features.Settings;
using Seq.Metastore.Cluster;
using Seq.Web.Authentication;
using Seq.Web.Security;
using Serilog;

namespace Seq.Cluster;

sealed class ClusteredNodeType : SeqNodeType, IClusterNodeShutdownController
{
    readonly ServerStatus _serverStatus;
    readonly ClusterCommandHandler _commandHandler;
    readonly ClusterMonitor _clusterMonitor;
    readonly ClusterHeartbeat _heartbeat;
    /// <summary>
    /// Cancelled only by Exit; its token is given to the heartbeat loop alone, not to the command
    /// handler.
    /// </summary>
    readonly CancellationTokenSource _stop = new();

    public ClusteredNodeType(IClock clock,
        NativeStorage nativeStorage,
        ClusterStateStore clusterStateStore,
        ReplicatedDocumentStore replicatedDocumentStore,
        ClusterNodeActiveComponents clusterNodeActiveComponents,
        ClusterMembership clusterMembership,
        ClusterApiProxy clusterApiProxy,
        ServerStatus serverStatus,
        AspNetCoreDataProtection aspNetCoreDataProtection,
        SeqConfig config,
        Lazy<SystemSettings> systemSettings,
        Lazy<SeqOidcAuthenticationScheme> oidc)
    {
        _serverStatus = serverStatus;
            
        _clusterMonitor = new ClusterMonitor(clock, config.Cluster);

        var heartbeatMembershipObserver = new StorageSynchronizedMembershipObserver(clusterMembership, nativeStorage, clock);
        _heartbeat = new ClusterHeartbeat(_clusterMonitor, clusterStateStore, new NativeClusterGenerationStore(nativeStorage),
            clock, heartbeatMembershipObserver, config);

        // Passing `this` is what lets the handler report flush completion and request exit through
        // this node.
        _commandHandler = new ClusterCommandHandler(systemSettings, _clusterMonitor, this, 
            clusterNodeActiveComponents, replicatedDocumentStore, nativeStorage, clusterApiProxy, serverStatus, clock, aspNetCoreDataProtection, oidc);
    }
    
    public override async Task RunAsync()
    {
        _serverStatus.SetAvailable();
        
        var eventProcessor = Task.Run(_commandHandler.RunAsync);
        var heartbeatProcessor = Task.Run(async () =>
        {
            await _heartbeat.RunAsync(_stop.Token);
        });

        // RunAsync finishes only after both loops have ended; if either faults, the exception
        // surfaces here once both have completed.
        await Task.WhenAll(eventProcessor, heartbeatProcessor);
    }
    
    public override void RequestTakeOffline()
    {
        _clusterMonitor.OnTakeOfflineRequested();
    }

    public void FlushCompleted()
    {
        _clusterMonitor.OnFlushCompleted();
    }
    
    public void Exit()
    {
        _stop.Cancel();
    }
    
    public override void Dispose()
    {
        _clusterMonitor.Dispose();
    }
}
