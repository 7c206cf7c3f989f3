using Flare;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Seq.Engine.Certificates;
using Seq.Engine.Events;
using Seq.Engine.Queries;
using Seq.Engine.Storage;
using Serilog;
using Serilog.Events;

namespace Seq.Engine.Cluster;

using Seq.Engine.Broadcast;

/// <summary>
/// Mediates access to the underlying <see cref="StorageEngine"/>,
/// including the <see cref="EventStore"/> and the script console, using the configuration provided.
///
/// Owns the lifetime of the engine.
/// </summary>
public sealed class StorageNodeCoordinator : IDisposable
{
    readonly ILogger _log = Log.ForContext<StorageNodeCoordinator>();
    /// <summary>
    /// Guards _storageNodeState and the engine transitions tied to it: promotion, demotion and node
    /// listing.
    /// </summary>
    readonly object _sync = new();
    readonly EventStore _eventStore;
    readonly StorageEngine _storageEngine;
    readonly StorageNodeConfiguration _storageNodeConfiguration;
    StorageNodeState _storageNodeState;

    /// <summary>
    /// Create a storage node from the provided configuration. If the storage
    /// is configured as a cluster follower only, the cluster connection will
    /// be initiated, but promotion and demotion will be managed via calls
    /// to <see cref="Promote"/> and <see cref="BeginDemotion"/>+<see cref="CompleteDemotion"/> respectively.
    /// </summary>
    /// <param name="streamPath">A file system path to data that can be opened by the underlying storage engine.</param>
    /// <param name="configuration">Cluster configuration, including broadcasts and options for peers.</param>
    /// <param name="broadcast">For receiving events for live tailing queries.</param>
    /// <param name="certificateStore">For retrieving ingestion and peer TLS certificates.</param>
    /// <param name="sharedCounters">For reporting cluster-oriented performance statistics.</param>
    /// <param name="limits">Local limits to apply in event store operations.</param>
    public StorageNodeCoordinator(
        string streamPath,
        StorageNodeConfiguration configuration,
        BroadcastChannel broadcast,
        IFilesystemCertificateStore certificateStore,
        PerformanceCounters sharedCounters,
        StorageNodeLimits limits)
    {
        if (broadcast == null) throw new ArgumentNullException(nameof(broadcast));
        if (certificateStore == null) throw new ArgumentNullException(nameof(certificateStore));
        if (sharedCounters == null) throw new ArgumentNullException(nameof(sharedCounters));
        if (streamPath == null) throw new ArgumentNullException(nameof(streamPath));

        _storageNodeConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // The state starts from configuration. Only Promote and CompleteDemotion change it later.
        _storageNodeState = _storageNodeConfiguration.InitialState;

        _log.Information("Opening event store at {StreamPath}", streamPath);
        if (_storageNodeState == StorageNodeState.Standalone)
        {
            _storageEngine = new StorageEngine(streamPath, sharedCounters, limits.EngineLimits);
        }
        else
        {
            NodeRole role;
            if (_storageNodeState == StorageNodeState.Leader)
            {
                role = NodeRole.Leader;
                _log.Information("Leading cluster from listen URI {ListenUri}",
                    _storageNodeConfiguration.ClusterListenUri);
            }
            else if (_storageNodeState == StorageNodeState.Follower)
            {
                role = NodeRole.Follower;
                _log.Information("Following leader node at {LeaderUri}", _storageNodeConfiguration.PeerClusterUri);
            }
            else
            {
                // Any initial state other than Standalone, Leader or Follower is rejected before
                // an engine is opened.
                throw new NotSupportedException();
            }

            CertificateBundle? certBundle = null;
            // Parsed for followers as well as leaders, so ClusterListenUri must be a valid
            // absolute URI here. A null value throws.
            var listenUri = new Uri(_storageNodeConfiguration.ClusterListenUri);
            // A certificate bundle is looked up only for wss listen URIs. For any other scheme,
            // certBundle stays null.
            if (listenUri.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
                certificateStore.TryGetCertificateBundleByEndpoint(listenUri, out certBundle);

            _storageEngine = new StorageEngine(streamPath, sharedCounters,
                _storageNodeConfiguration.NodeName, role,
                _storageNodeConfiguration.ClusterListenUri,
                certBundle,
                _storageNodeConfiguration.PeerClusterUri,
                _storageNodeConfiguration.AuthenticationKey,
                limits.EngineLimits);
        }

        _eventStore = new EventStore(_storageEngine, broadcast, limits.ConcurrentReaderLimit);

        // Followers stay read-only until Promote.
        if (_storageNodeState is StorageNodeState.Standalone or StorageNodeState.Leader)
            EnableWrites();
    }

    /// <summary>
    /// The event store for this node. This also supports script execution.
    /// </summary>
    public IEventStore EventStore => _eventStore;

    /// <summary>
    /// Waits for cluster leadership to be granted. If this returns true, <see cref="Promote"/> must be called within an
    /// implementation-defined timeout; otherwise the process must be terminated and restarted.
    /// </summary>
    /// <returns>True iff the node is now the leader.</returns>
    public bool TryAcceptLeadership(CancellationToken cancel)
    {
        _log.Information("Watching storage node state for promotion");
        // Not under _sync. This blocks until leadership is granted or cancel fires, and holding
        // the lock would stall every other state method for that whole wait.
        return _storageEngine.TryAcceptLeadership(cancel);
    }

    /// <summary>
    /// Assumes leadership once granted by <see cref="TryAcceptLeadership"/>.
    /// </summary>
    public void Promote()
    {
        lock (_sync)
        {
            // Promoting a node that already leads does nothing.
            if (_storageNodeState == StorageNodeState.Leader)
                return;

            if (_storageNodeState != StorageNodeState.Follower)
            {
                throw new InvalidOperationException($"Promotion is not possible in the current node state `{_storageNodeState}`.");
            }

            // A follower needs its own listen URI before it can lead.
            if (_storageNodeConfiguration.ClusterListenUri == null)
            {
                throw new InvalidOperationException("The node cannot be promoted because no `ListenUri` has been specified in cluster configuration.");
            }

            _log.Information("Opening cluster listen URI {ListenUri}", _storageNodeConfiguration.ClusterListenUri);
            _storageEngine.Promote();
            _log.Information("Leading cluster");

            EnableWrites();

            // The state changes only after the engine is promoted and writes are enabled. If
            // either step throws, the node still reports Follower.
            _storageNodeState = StorageNodeState.Leader;
        }
    }

    void EnableWrites()
    {
        // Reads the 50 highest ids and keeps the largest arrival sequence. An empty store leaves
        // the value at 0.
        string query = "select sequence(id()) from stream order by id() desc limit 50";
        long lastArrived = 0;
        foreach (QueryRow res in _storageEngine.Query(query, null, CancellationToken.None))
        {
            // Unboxed as decimal first, because unboxing a boxed decimal straight to long throws.
            lastArrived = Math.Max(lastArrived, (long)(decimal)res.ColumnValues[0]);
        }

        // An empty store keeps 0 with no margin. Otherwise the margin applies, so a last value of
        // 500 becomes 10,500.
        if (lastArrived != 0)
        {
            // Handle the case where the last events were sent with erroneously high timestamps. This will help new
            // events be indexed, including urgent signals like alert rules and probes, ensuring that we maintain fast
            // indexing as soon as healthy ingestion resumes.
            lastArrived += 10000;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        // Seeded before writes open, so no write is accepted ahead of the last-arrived value.
        _eventStore.SetLastArrived(lastArrived);
        _storageEngine.EnableWrites();
        _log.Information("Ingestion enabled");
#pragma warning restore CS0618 // Type or member is obsolete
    }

    /// <summary>
    /// Starts the process of stepping down from leadership, making the event store read-only. Once this completes,
    /// call <see cref="CompleteDemotion"/> once there are no open iterators. After
    /// <see cref="CompleteDemotion"/>, the node can be told to <see cref="Promote"/>.
    /// </summary>
    public void BeginDemotion()
    {
        lock (_sync)
        {
            if (_storageNodeState != StorageNodeState.Leader)
                throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");

            // The state stays Leader. WaitForFollowers and CompleteDemotion both require that.
            _storageEngine.MakeReadOnly();
        }
    }

    /// <summary>
    /// Waits for all followers to be up-to-date before continuing.
    /// </summary>
    public void WaitForFollowers()
    {
        // The state is checked under the lock, but polling runs without it, so other calls are not
        // blocked during the wait.
        lock (_sync)
        {
            if (_storageNodeState != StorageNodeState.Leader)
                throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");
        }

        // Polls every 100 ms until at least one follower reports up to date. If none ever does,
        // the loop runs until the state stops being Leader.
        string query = "select this() from sys_leader_state where role = 'follower' and is_up_to_date";
        object[] parameters = new object[1];
        while (!_storageEngine.Query(query, parameters, CancellationToken.None).Any())
        {
            lock (_sync)
            {
                // Stops early if another thread has changed the state in the meantime.
                if (_storageNodeState != StorageNodeState.Leader)
                    break;
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Once followers are up-to-date, use this to complete the demotion.
    /// </summary>
    public void CompleteDemotion()
    {
        lock (_sync)
        {
            if (_storageNodeState != StorageNodeState.Leader)
                throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");

            // The state becomes Follower before the engine relinquishes leadership. If
            // RelinquishLeadership throws, the node still reports Follower.
            _storageNodeState = StorageNodeState.Follower;
            _storageEngine.RelinquishLeadership();
        }
    }

    /// <summary>
    /// A list of node IDs, states and latencies. Callers can use <see cref="StorageNodeInfo"/> to zip this up with
    /// API addresses etc.
    /// </summary>
    public IEnumerable<StorageNodeInfo> GetStorageNodes()
    {
        lock (_sync)
        {
            // A follower returns a single placeholder with an Unknown ID instead of querying
            // cluster state.
            if (_storageNodeState == StorageNodeState.Follower)
            {
                return new[]
                {
                    new StorageNodeInfo(StorageNodeId.Unknown, _storageNodeState, "<unnamed>", null, null, null, null,
                        null, null, null, true)
                };
            }

            List<StorageNodeInfo> infos = [];
            string query =
                @"select id, role, name, generation, is_up_to_date, time_since_last_sync_completed_millis, time_since_active_sync_started_millis, total_active_sync_ops, remaining_active_sync_ops, status_description from sys_leader_state";
            object[] parameters = new object[10];
            foreach (QueryRow r in _storageEngine.Query(query, parameters, CancellationToken.None))
            {
                var nodeId = new StorageNodeId((string)r.ColumnValues[0]);
                string role = (string)r.ColumnValues[1];
                StorageNodeState state;
                if (string.Equals("leader", role, StringComparison.OrdinalIgnoreCase))
                {
                    // A leader row is reported as Standalone unless this node is currently Leader.
                    state = _storageNodeState == StorageNodeState.Leader
                        ? StorageNodeState.Leader
                        : StorageNodeState.Standalone;
                }
                else if (string.Equals("follower", role, StringComparison.OrdinalIgnoreCase))
                {
                    state = StorageNodeState.Follower;
                }
                else
                {
                    // Any other role aborts the whole listing.
                    throw new NotSupportedException($"Node state `{role}` is not supported.");
                }

                string name = (string)r.ColumnValues[2];
                var generation = new StorageGeneration((string)r.ColumnValues[3]);

                var isUpToDate = (bool?) r.ColumnValues[4];
                // Millisecond columns arrive as boxed decimals or null, and null maps to a null
                // TimeSpan. For example, 1500 becomes 1.5 seconds.
                TimeSpan? timeSinceSyncCompletedMs = r.ColumnValues[5] is { } tscmVal ? TimeSpan.FromMilliseconds((double)(decimal)tscmVal) : null;

                // True for leader and standalone rows. The follower placeholder above also sets
                // it.
                bool isLeaderless = state is StorageNodeState.Leader or StorageNodeState.Standalone;
                TimeSpan? timeSinceActiveSyncStarted = r.ColumnValues[6] is { } tassVal ? TimeSpan.FromMilliseconds((double)(decimal)tassVal) : null;
                int? totalActiveSyncOps = (int?) (decimal?) r.ColumnValues[7];
                int? remActiveSyncOps = (int?) (decimal?) r.ColumnValues[8];

                string statusDescription = (string)r.ColumnValues[9];

                var nodeInfo = new StorageNodeInfo(nodeId, state, name, statusDescription, generation, isUpToDate, timeSinceSyncCompletedMs,
                    timeSinceActiveSyncStarted, totalActiveSyncOps, remActiveSyncOps, isLeaderless);
                infos.Add(nodeInfo);
            }
            // Built in full inside the lock, so the caller gets a snapshot.
            return infos;
        }
    }

    /// <summary>
    /// Read the recent cluster log.
    /// </summary>
    public IEnumerable<LogEvent> ClusterLog()
    {
        // Only rows from the server_cluster, cluster and raft features are returned.
        string query = @"select attribute(@Timestamp) as Timestamp, Level, @Message as Message, @MessageTemplate as MessageTemplate,
         @Exception as Exception, @Properties as Properties from sys_log
        where sys_log.feature in ('server_cluster', 'cluster', 'raft')";
        // Runs lazily and takes no lock. The query executes when enumeration starts.
        foreach (QueryRow r in _storageEngine.Query(query, [], CancellationToken.None))
        {
            var timestampEpoch = (decimal)r.ColumnValues[0];
            // Treats the column as ticks since the Unix epoch. Dividing by 10,000 gives
            // milliseconds, so 15,000,000 ticks is 1.5 seconds after the epoch.
            var timestamp = DateTime.UnixEpoch.AddMilliseconds((double)(timestampEpoch / TimeSpan.TicksPerMillisecond));
            var level = (LogEventLevel) (int)r.ColumnValues[1];
            var messageTemplate = (string)r.ColumnValues[3];

            // Each event holds only the timestamp, level and template text, with no exception and
            // no properties.
            var logEvent = new LogEvent(timestamp, level, null, new MessageTemplate(messageTemplate, []), []);
            yield return logEvent;
        }
    }

    public void Dispose()
    {
        _log.Information("Closing event store");
        // Disposing the engine ends the store behind EventStore for every holder of it.
        _storageEngine.Dispose();
    }
}
