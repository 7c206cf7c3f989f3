/*
 * Holds this server's cluster role and drives the storage node through promotion and demotion. The
 * constructor reads the persisted node state file, whose absence means standalone, then builds a
 * storage configuration and a StorageNodeCoordinator, and for a follower starts a worker that
 * promotes the node once the storage layer accepts leadership. Promote and Demote run under one
 * lock, rewrite the state file, call the coordinator and notify registered INodeStateListener
 * instances, logging and skipping any listener exception. Demotion steps through a protocol state
 * machine that ends Offline, after which the process must be restarted.
 */
using Seq.Config;
using Seq.Engine.Broadcast;
using Seq.Engine.Cluster;
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using Seq.Server.Features.Diagnostics;
using Seq.Server.Features.Diagnostics.Reporting;
using Seq.Server.Features.Encryption;
using Seq.Engine.Workers;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Seq.Engine.Certificates;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Logger = Serilog.ILogger;

namespace Seq.Cluster;

sealed class ClusterNode : IClusterNode, IDisposable, IDiagnosticReporter
{
    readonly Logger _log = Serilog.Log.ForContext<ClusterNode>();

    readonly IPortableEncryption _encryption;
    /// <summary>
    /// Serializes Promote, Demote, Report and listener registration; Role and IsInService read the
    /// volatile fields without it.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Listeners are notified in registration order; the list is only added to, and only touched
    /// under _sync.
    /// </summary>
    readonly List<INodeStateListener> _listeners = [];

    /// <summary>
    /// Whether this file exists decides standalone versus clustered mode at construction, and
    /// Promote and Demote rewrite it so the role carries over a restart.
    /// </summary>
    readonly string _nodeStateFilePath;
    readonly StorageNodeCoordinator _storageNodeCoordinator;
    readonly ClusterNodeState _clusterNodeState;

    /// <summary>
    /// Volatile because Role, IsInService and ProxyToUri read these fields without taking _sync.
    /// </summary>
    volatile ClusterNodeRole _role;
    volatile ClusterNodeProtocolState _protocolState;

    public ClusterNode(
        SeqConfig                config,
        string                   nodeStateFilePath,
        string                   streamPath,
        WorkerPool               workerPool,
        BroadcastChannel         broadcast,
        IPortableEncryption      encryption,
        IFilesystemCertificateStore certificateStore,
        PerformanceCounters sharedCounters)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));
        if (streamPath == null) throw new ArgumentNullException(nameof(streamPath));
        if (workerPool == null) throw new ArgumentNullException(nameof(workerPool));
        if (broadcast == null) throw new ArgumentNullException(nameof(broadcast));

        _encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        _nodeStateFilePath = nodeStateFilePath ?? throw new ArgumentNullException(nameof(nodeStateFilePath));
        
        // A missing state file means the node was never joined to a cluster; an empty
        // ClusterNodeState is used and no file is written for it.
        var standalone = !File.Exists(_nodeStateFilePath);
        _clusterNodeState = standalone ? new ClusterNodeState() : ClusterNodeState.Read(_nodeStateFilePath, _encryption);

        if (!standalone && !config.Metastore.IsClusterCapable)
            throw new Exception("A clustered Seq node must use a clustered document store (such as SQL Server)");

        StorageNodeConfiguration clusterConfig;
        if (standalone)
        {
            clusterConfig = new StorageNodeConfiguration(StorageNodeState.Standalone, null, null, null, null);
            _role = ClusterNodeRole.Standalone;
        }
        else if (_clusterNodeState.IsLeader)
        {
            // NodeName falls back to the machine name when the state file doesn't set one.
            clusterConfig = new StorageNodeConfiguration(
                StorageNodeState.Leader, _clusterNodeState.ClusterListenUri,
                _clusterNodeState.PeerClusterUri, _clusterNodeState.AuthenticationKey,
                _clusterNodeState.NodeName ?? GetDefaultNodeName());
            _role = ClusterNodeRole.Leader;
        }
        else
        {
            // Any clustered node not marked as leader in its state file starts as a follower.
            clusterConfig = new StorageNodeConfiguration(
                StorageNodeState.Follower, _clusterNodeState.ClusterListenUri,
                _clusterNodeState.PeerClusterUri, _clusterNodeState.AuthenticationKey,
                _clusterNodeState.NodeName ?? GetDefaultNodeName());
            _role = ClusterNodeRole.Follower;
        }
        
        var workingSetLimitBytes = config.Process.WorkingSetLimitBytes;
        // Passes the configured working set cap and reader parallelism down to the storage engine,
        // with query workers run at reduced priority.
        var limits = new StorageNodeLimits {
            ConcurrentReaderLimit = config.Storage.Flare.ConcurrentReaderLimit,
            EngineLimits          = new StorageEngineLimits {
                WorkingSetLimit          = workingSetLimitBytes,
                ReduceQueryWorkerPriority  = true,
                MaxWorkerThreadsPerTask  = config.Storage.Flare.ReaderParallelismLimit
            }
        };

        _storageNodeCoordinator = new StorageNodeCoordinator(streamPath, clusterConfig, broadcast, certificateStore, sharedCounters, limits);
        
        // Captured once; the node exposes the coordinator's store for its whole lifetime.
        EventStore = _storageNodeCoordinator.EventStore;
        
        // The node enters service Online in every role; only Demote moves it out of this state.
        _protocolState = ClusterNodeProtocolState.Online;

        // Only followers watch for leadership; when the coordinator accepts it, the full Promote
        // sequence runs on that worker.
        if (_role == ClusterNodeRole.Follower)
            workerPool.Run("Watch for storage node promotion and transition to leader state", TryAcceptLeadership);
    }

    public IEventStore EventStore { get; }
    public ClusterNodeRole Role => _role;

    /// <summary>
    /// True only while Online, so the first step of a demotion takes the node out of service until
    /// restart.
    /// </summary>
    public bool IsInService => _protocolState == ClusterNodeProtocolState.Online;

    /// <summary>
    /// Followers proxy requests to the peer's internal API; leaders and standalone nodes get null.
    /// A follower's state file is expected to carry PeerInternalApiUri.
    /// </summary>
    public Uri? ProxyToUri()
    {
        if (_role != ClusterNodeRole.Follower) return null;
        return new Uri(_clusterNodeState.PeerInternalApiUri!);
    }

    void TryAcceptLeadership(CancellationToken cancel)
    {
        // Promote runs only when the coordinator reports that leadership was accepted; a false
        // result leaves the node a follower.
        if (_storageNodeCoordinator.TryAcceptLeadership(cancel)) Promote();
    }

    /// <summary>
    /// A node that is already leader skips the state-file update but still repeats storage
    /// promotion and listener notification.
    /// </summary>
    public void Promote()
    {
        _log.Information("Node promotion requested");
        
        lock (_sync)
        {
            if (_role == ClusterNodeRole.Standalone)
                throw new InvalidOperationException("Promotion is not possible for a standalone node.");

            if (_protocolState != ClusterNodeProtocolState.Online)
                throw new InvalidOperationException("Promotion is only possible when online.");

            _log.Information(
                "Beginning promotion while in the {NodeRole} role and {ProtocolState} state",
                _role, _protocolState);
            
            // The file is written before _role changes, so if the process stops between the two
            // the node restarts as leader, matching what was persisted.
            if (_role == ClusterNodeRole.Follower)
            {
                _log.Information("Promoting; updating cluster node state in {ClusterNodeStateFilePath}",
                    _nodeStateFilePath);
                
                _clusterNodeState.IsLeader = true;
                ClusterNodeState.Write(_nodeStateFilePath, _clusterNodeState, _encryption);
                _role = ClusterNodeRole.Leader;

                _log.Information("This node is now in the leader role");
            }

            _log.Information("Requesting storage node promotion");
            _storageNodeCoordinator.Promote();
            _log.Information("Storage node promotion complete");

            // Each listener failure is logged and skipped so the remaining listeners still learn
            // of the promotion.
            foreach (var listener in _listeners)
            {
                _log.Information("Notifying promotion listener {Listener}", listener);
                
                try
                {
                    listener.OnPromoted();
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Listener {Listener} threw an exception on promotion; continuing",
                        listener);
                }
            }
            
            _log.Information("Node promotion sequence complete");
        }
    }

    /// <summary>
    /// Runs Online, DrainingWrites, FlushingStorage, DrainingReads, WaitingForFollowers, HangingUp,
    /// Offline in order. Each block accepts both the state set by the block before it and its own,
    /// so if a coordinator call throws while the role is still Leader, calling Demote again resumes
    /// from the stage that was reached instead of starting over.
    /// </summary>
    public void Demote()
    {
        _log.Information("Node demotion requested");

        lock (_sync)
        {
            if (_role != ClusterNodeRole.Leader)
                throw new InvalidOperationException("Demotion is only possible when leading.");
            
            _log.Information(
                "Beginning demotion while in the {NodeRole} role and {ProtocolState} state",
                _role, _protocolState);

            if (_protocolState == ClusterNodeProtocolState.Online)
            {
                _log.Information("Demoting; draining writes");

                // The state changes before listeners are signalled, so IsInService already reports
                // false while writers drain.
                _protocolState = ClusterNodeProtocolState.DrainingWrites;

                foreach (var listener in _listeners)
                {
                    _log.Information("Signalling listener {Listener} to drain event store writers",
                        listener);
                    
                    try
                    {
                        listener.OnDrainWriters();
                    }
                    catch (Exception ex)
                    {
                        _log.Error (ex, "Listener {Listener} threw an exception when draining writes; some unacknowledged writes may be lost; continuing", listener);
                    }
                }
            }

            if (_protocolState is
                ClusterNodeProtocolState.DrainingWrites or
                ClusterNodeProtocolState.FlushingStorage)
            {
                _log.Information("Demoting; making storage node read-only");

                _protocolState = ClusterNodeProtocolState.FlushingStorage;
                // Storage becomes read-only only after writers were told to drain, so buffered
                // writes can be flushed without new ones arriving.
                _storageNodeCoordinator.BeginDemotion();
            }
            
            if (_protocolState == ClusterNodeProtocolState.FlushingStorage)
            {
                _log.Information("Demoting; draining reads and setting services to the demoted state");
                
                _protocolState = ClusterNodeProtocolState.DrainingReads;

                // Every listener drains its readers before any listener is switched to the demoted
                // state.
                foreach (var listener in _listeners)
                {
                    _log.Information("Signalling listener {Listener} to drain event store readers",
                        listener);
                    
                    try
                    { 
                        listener.OnDrainReaders();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Listener {Listener} threw an exception when draining reads; continuing", listener);
                    }
                }

                foreach (var listener in _listeners)
                {
                    _log.Information("Signalling listener {Listener} to switch to the demoted state", listener);
                    
                    try
                    {
                        listener.OnDemoted();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Listener {Listener} threw an exception when switching to the demoted state; continuing", listener);
                    }
                }
            }

            if (_protocolState is
                ClusterNodeProtocolState.DrainingReads or
                ClusterNodeProtocolState.WaitingForFollowers or
                ClusterNodeProtocolState.HangingUp)
            {
                _log.Information("Demoting; waiting for followers");
                
                _protocolState = ClusterNodeProtocolState.WaitingForFollowers;
                // The state file is updated only after this returns, so an exception here leaves
                // the node recorded, and still acting, as leader.
                _storageNodeCoordinator.WaitForFollowers();
                
                _log.Information("Demoting; updating cluster node state in {ClusterNodeStateFilePath}",
                    _nodeStateFilePath);

                _clusterNodeState.IsLeader = false;
                // On restart the constructor reads IsLeader as false, starts the node as a
                // follower and begins watching for leadership again.
                ClusterNodeState.Write(_nodeStateFilePath, _clusterNodeState, _encryption);

                _role = ClusterNodeRole.Follower;

                _protocolState = ClusterNodeProtocolState.HangingUp;

                _log.Information("This node will be in the follower role on restart");
                
                _storageNodeCoordinator.CompleteDemotion();
                
                // No code path returns from Offline to Online, so this process cannot serve again
                // without a restart.
                _protocolState = ClusterNodeProtocolState.Offline;
            }

            _log.Information("Node demotion sequence complete; the node is now offline and should be decommissioned or restarted");
        }
    }

    /// <summary>
    /// Deferred LINQ: descriptions are computed on each enumeration; the current node's comes from
    /// its own protocol state, each peer's from the status the storage layer reports.
    /// </summary>
    public IEnumerable<SeqNodeInfo> GetClusterNodes() => _storageNodeCoordinator
        .GetStorageNodes()
        .Select(s =>
        {
            var stateDescription = s.IsCurrentNode ? GetStateDescription() : GetPeerStateDescription(s);
            return new SeqNodeInfo(s, stateDescription);
        });

    public ILogEventSinkReader LogReader()
    {
        return new StorageNodeCoordinatorLogReader(_storageNodeCoordinator);
    }

    string GetStateDescription()
    {
        return _protocolState switch
        {
            ClusterNodeProtocolState.Starting => "The node is starting.",
            ClusterNodeProtocolState.Online => "The node is online.",
            ClusterNodeProtocolState.DrainingWrites =>
                "The node is stopping inputs in preparation for demotion.",
            ClusterNodeProtocolState.FlushingStorage =>
                "The node is flushing buffered writes in preparation for demotion.",
            ClusterNodeProtocolState.DrainingReads =>
                "The node is flushing queued read operations in preparation for demotion.",
            ClusterNodeProtocolState.WaitingForFollowers =>
                "The node is waiting for a follower to become a candidate for promotion.",
            ClusterNodeProtocolState.HangingUp =>
                "The node is no longer leader, and is waiting for a follower to acknowledge promotion.",
            ClusterNodeProtocolState.Offline =>
                "The node is no longer leader, and must be restarted before it can return to service.",
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Example: a status of "is syncing" becomes "The node is syncing."; a null status stays null.
    /// </summary>
    static string? GetPeerStateDescription(StorageNodeInfo node)
    {
        if (node.StatusDescription == null)
            return null;

        return "The node " + node.StatusDescription + ".";
    }

    public void Dispose()
    {
        _storageNodeCoordinator.Dispose();
    }

    /// <summary>
    /// Takes _sync so the snapshot is not read in the middle of a promotion or demotion.
    /// </summary>
    public void Report(DiagnosticReport report)
    {
        lock (_sync)
        {
            using (var section = report.BeginDataSection("Cluster Node"))
            {
                section.WriteData("Name", _clusterNodeState.NodeName);
                section.WriteData("Role", Role);
                section.WriteData("Protocol State", _protocolState);
                section.WriteData("Cluster Listen URI", _clusterNodeState.ClusterListenUri);
                section.WriteData("Peer Cluster URI", _clusterNodeState.PeerClusterUri);
            }
        }
    }

    /// <summary>
    /// A listener added while a transition holds the lock waits for it and so misses that
    /// transition's notifications.
    /// </summary>
    public void AddNodeStateListener(INodeStateListener listener)
    {
        if (listener == null) throw new ArgumentNullException(nameof(listener));

        lock (_sync)
        {
            _listeners.Add(listener);
        }
    }

    public int Order => 5;

    static string GetDefaultNodeName()
    {
        return Environment.MachineName;
    }

    /// <summary>
    /// Adapts the coordinator's cluster log to ILogEventSinkReader; every Read call asks the
    /// coordinator again.
    /// </summary>
    readonly record struct StorageNodeCoordinatorLogReader(StorageNodeCoordinator Node) : ILogEventSinkReader
    {
        public IEnumerable<LogEvent> Read() => Node.ClusterLog();
    }
}
