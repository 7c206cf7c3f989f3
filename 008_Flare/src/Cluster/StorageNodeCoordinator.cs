/*
 * Builds one storage engine for the node's configured state and wraps it in a segment cache and an
 * event store, then switches that engine between read-only following and write-enabled leading.
 * Standalone and leader nodes get writes enabled during construction. A follower gains them
 * through Promote, which seeds the next arrival order from recent events before opening ingestion.
 * Demotion takes three calls on a leader: BeginDemotion makes the engine read-only,
 * WaitForFollowers polls until an up-to-date follower exists, and CompleteDemotion records the
 * follower state and hands leadership back. After construction, every read and change of
 * _storageNodeState happens under _sync.
 */
using Flare.Broadcast;
using Flare.Cache;
using Flare.Certificates;
using Serilog;
using System;
using Flare.Events;
using Flare.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flare.Time;
using Flare.Platform;
using Flare.Native;
using Flare.Queries;
using Flare.Workers;
using Flare.Diagnostics.Memory;
using Flare.Expressions.Compilation;

namespace Flare.Cluster
{
    using Bound = Flare.Native.Bound;
    using Ordering = Flare.Native.Ordering;

    /// <summary>
    /// Manages the event storage engine depending on node state.
    ///
    /// The local event storage node might be part of a larger cluster, and in that case the node coordinator changes the
    /// event storage from read-only replication to leader mode and back as this node is demoted or promoted as leader.
    ///
    /// The local node is at startup read-only or leader as a result of external orchestration; Flare does not attempt
    /// leader election.
    ///
    /// Only a single thread may be promoting or demoting.
    /// </summary>
    public sealed class StorageNodeCoordinator : IDisposable
    {
        private readonly ILogger _log = Log.ForContext<StorageNodeCoordinator>();

        private readonly EventStore _eventStore;
        private readonly StorageEngine _storageEngine;
        private readonly object _sync = new();
        private readonly StorageNodeConfiguration _storageNodeConfiguration;
        private readonly SegmentCache _segmentCache;
        /// <summary>
        /// Starts from the configuration's InitialState and afterwards moves only between Follower
        /// and Leader, through Promote and CompleteDemotion.
        /// </summary>
        private StorageNodeState _storageNodeState;

        /// <summary>
        /// Opens the engine first and builds the cache and event store over it, because both take
        /// the engine, and the closing EnableWrites call needs all three in place.
        /// </summary>
        public StorageNodeCoordinator(string streamPath, StorageNodeConfiguration configuration, WorkerPool workerPool, MemoryThresholds memoryThresholds, BroadcastChannel broadcast, IClock clock, IPlatformMemory memory, uint diskReaderLimit, IFilesystemCertificateStore certificateStore, PerformanceCounters sharedCounters)
        {
            if (workerPool == null) throw new ArgumentNullException(nameof(workerPool));
            if (broadcast == null) throw new ArgumentNullException(nameof(broadcast));
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            if (certificateStore == null) throw new ArgumentNullException(nameof(certificateStore));
            if (sharedCounters == null) throw new ArgumentNullException(nameof(sharedCounters));
            if (streamPath == null) throw new ArgumentNullException(nameof(streamPath));

            _storageNodeConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _storageNodeState = _storageNodeConfiguration.InitialState;
            
            _log.Information("Opening event store at {StreamPath}", streamPath);

            if (_storageNodeState == StorageNodeState.Standalone)
            {
                // enableCaching is true only when the thresholds are disabled, such as
                // MemoryThresholds.None() with its zero capacity threshold.
                _storageEngine = new StorageEngine(
                    streamPath,
                    enableCaching: !memoryThresholds.IsEnabled,
                    sharedCounters: sharedCounters);
            }
            else
            {
                // Leader maps to the server role and Follower to the client role; any other state
                // is rejected with NotSupportedException.
                NodeRole initialRole;
                if (_storageNodeState is StorageNodeState.Leader)
                {
                    initialRole = NodeRole.Server;
                    _log.Information("Leading cluster from listen URI {ListenUri}", _storageNodeConfiguration.ClusterListenUri);
                }
                else if (_storageNodeState is StorageNodeState.Follower)
                {
                    initialRole = NodeRole.Client;
                    _log.Information("Following leader node at {LeaderUri}", _storageNodeConfiguration.PeerClusterUri);
                }
                else
                {
                    throw new NotSupportedException();
                }

                // A TLS certificate is requested only for a listen URI whose scheme is wss,
                // compared case-insensitively; otherwise cert stays null. new Uri throws
                // UriFormatException on a malformed listen URI.
                CertificateBundle cert = null;
                if (_storageNodeConfiguration.ClusterListenUri != null)
                {
                    var listenAddress = new Uri(_storageNodeConfiguration.ClusterListenUri);
                    if (listenAddress.Scheme.Equals("wss", StringComparison.OrdinalIgnoreCase))
                    {
                        certificateStore.TryGetCertificateBundle(listenAddress, out cert);
                    }
                }

                _storageEngine = new StorageEngine(
                    streamPath,
                    enableCaching: !memoryThresholds.IsEnabled,
                    sharedCounters: sharedCounters,
                    nodeName: _storageNodeConfiguration.NodeName,
                    initialRole: initialRole,
                    listenUri: _storageNodeConfiguration.ClusterListenUri,
                    listenTlsCertificate: cert,
                    nextPeerUri: _storageNodeConfiguration.PeerClusterUri,
                    authenticationKey: _storageNodeConfiguration.AuthenticationKey);
            }

            // The segment cache and the event store share this one engine, and the event store is
            // also given the cache.
            _segmentCache = new SegmentCache(_storageEngine, workerPool, memoryThresholds, clock, memory);
            _eventStore = new EventStore(_storageEngine, _segmentCache, broadcast, diskReaderLimit);

            // Only Standalone and Leader start writable; a Follower stays read-only until Promote.
            switch (_storageNodeState)
            {
                case StorageNodeState.Standalone:
                case StorageNodeState.Leader:
                    EnableWrites();
                    break;
            }
        }

        public IEventStore EventStore => _eventStore;

        /// <summary>
        /// Delegates to the engine without taking _sync; _storageNodeState changes only when
        /// Promote is later called.
        /// </summary>
        public bool TryAcceptLeadership(CancellationToken cancel)
        {
            _log.Information("Watching storage node state for promotion");

            return _storageEngine.TryAcceptLeadership(cancel);
        }

        /// <summary>
        /// Returns at once if already leader. Throws InvalidOperationException for any state other
        /// than Follower, or when ClusterListenUri is null.
        /// </summary>
        public void Promote()
        {
            lock (_sync)
            {
                if (_storageNodeState == StorageNodeState.Leader)
                {
                    return;
                }

                if (_storageNodeState != StorageNodeState.Follower)
                {
                    throw new InvalidOperationException($"Promotion is not possible in the current node state `{_storageNodeState}`.");
                }

                if (_storageNodeConfiguration.ClusterListenUri == null)
                {
                    throw new InvalidOperationException("The node cannot be promoted because no `ListenUri` has been specified in cluster configuration.");
                }

                _log.Information("Opening cluster listen URI {ListenUri}", _storageNodeConfiguration.ClusterListenUri);
                _storageEngine.Promote();

                _log.Information("Leading cluster");
                EnableWrites();

                // The state becomes Leader only after the engine promotion and EnableWrites both
                // return, so an exception from either leaves the node recorded as Follower.
                _storageNodeState = StorageNodeState.Leader;
            }
        }

        /// <summary>
        /// Called by the constructor as well as Promote. Reads up to the 50 newest stored events,
        /// newest first, and seeds the event store's arrival counter from their highest
        /// ArrivalOrder.
        /// </summary>
        private void EnableWrites()
        {
            // On promote, peek at the often stale LastArrived value.
            // If no events are found, will use 0 to restore empty store arrival order.
            long staleLastArrived = 0;
            foreach (var staleStored in _storageEngine.Get(
                new EventStoreRange { Direction = TraversalDirection.Backward }, statistics: default, default, default).Take(50))
            {
                // Taking the maximum keeps the seed correct even if the newest events in storage
                // order do not carry the highest arrival order.
                staleLastArrived = Math.Max(staleLastArrived, staleStored.ArrivalOrder);
            }

            // If we found events stored, orient forward by an arbitrary offset to try to
            // resynchronize with any clients that were connected to the demoted node. Arrival
            // order is technically scoped to a single storage engine, but there is no downside to
            // treating it globally over the cluster.
            if (staleLastArrived != 0)
            {
                // For example, a highest stale arrival order of 1,234 gives a seed of 11,234,
                // while an empty store keeps 0.
                staleLastArrived += 10_000;
            }

            // The seed is set and the cache enabled before the engine starts accepting writes.
            _eventStore.SetLastArrived(staleLastArrived);
            _segmentCache.Enable();
            _storageEngine.EnableWrites();

            _log.Information("Ingestion enabled");
        }

        /// <summary>
        /// First of the three demotion steps. The engine becomes read-only but the state stays
        /// Leader, so WaitForFollowers and CompleteDemotion still pass their Leader checks.
        /// </summary>
        public void BeginDemotion()
        {
            lock (_sync)
            {
                if (_storageNodeState != StorageNodeState.Leader)
                {
                    throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");
                }

                _storageEngine.MakeReadOnly();
            }
        }

        /// <summary>
        /// Blocks the calling thread, with no timeout or cancellation, polling every 100 ms until
        /// sys_leader_state shows at least one up-to-date follower or the state is no longer
        /// Leader. _sync is held only for the state checks, so other calls can change the state
        /// between polls.
        /// </summary>
        public void WaitForFollowers()
        {
            lock (_sync)
            {
                if (_storageNodeState != StorageNodeState.Leader)
                {
                    throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");
                }
            }

            // Sized to the one selected column, as GetStorageNodes sizes its array to its seven
            // columns; reused by every poll.
            var queryParameters = new object[] { null };
            while (true)
            {
                // Rebuilt on each pass so the query key uses the current
                // OperatorExecutionContext.Now.
                var query = new Query((FlareConvert.ToKey(OperatorExecutionContext.Now, arrivalOrder: 0)), "select env() from sys_leader_state where role = 'follower' and is_up_to_date", Bound.Unbounded(), Bound.Unbounded(), Ordering.None);
                var result = _storageEngine.Query(query, default, default, queryParameters, default, default);

                // A single up-to-date follower is enough to end the wait.
                if (result.Any())
                {
                    break;
                }

                lock (_sync)
                {
                    if (_storageNodeState != StorageNodeState.Leader)
                    {
                        break;
                    }
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Final demotion step, allowed only on a leader. The recorded state becomes Follower
        /// before the engine relinquishes leadership, and both happen under _sync, so
        /// GetStorageNodes never observes one without the other.
        /// </summary>
        public void CompleteDemotion()
        {
            lock (_sync)
            {
                if (_storageNodeState != StorageNodeState.Leader)
                {
                    throw new InvalidOperationException($"Demotion is not possible in the current node state `{_storageNodeState}`.");
                }

                _storageNodeState = StorageNodeState.Follower;
                _storageEngine.RelinquishLeadership();
            }
        }

        /// <summary>
        /// A follower reports only a placeholder for itself, with StorageNodeId.Unknown, the name
        /// "&lt;unnamed&gt;" and null sync fields. Otherwise each sys_leader_state row becomes one
        /// StorageNodeInfo, built while holding _sync.
        /// </summary>
        public IEnumerable<StorageNodeInfo> GetStorageNodes()
        {
            lock (_sync)
            {
                if (_storageNodeState == StorageNodeState.Follower)
                {
                    // sys_leader_state stream only exists on leader.
                    return new[] { new StorageNodeInfo(
                        StorageNodeId.Unknown,
                        _storageNodeState,
                        "<unnamed>",
                        null,
                        null,
                        null,
                        null,
                        isCurrentNode: true) };
                }

                var query = new Query(FlareConvert.ToKey(OperatorExecutionContext.Now, arrivalOrder: 0), "select id, role, name, generation, is_up_to_date, time_since_last_sync_millis, status_description from sys_leader_state", Bound.Unbounded(), Bound.Unbounded(), Ordering.None);
                // Seven parameter slots for the seven selected columns, which are read by position
                // below.
                var result = _storageEngine.Query(query, default, default, new object[7], default, default);

                var l = new List<StorageNodeInfo>();
                foreach (var row in result)
                {
                    var id = new StorageNodeId((string)row.ColumnValues[0]);
                    // `leader_state.role`:
                    var roleText = (string)row.ColumnValues[1];
                    StorageNodeState nodeState;
                    if (string.Equals("leader", roleText, StringComparison.OrdinalIgnoreCase))
                    {
                        // A leader row is labelled Leader only while this node is a leader; a
                        // standalone node reports its own row as Standalone.
                        nodeState = _storageNodeState is StorageNodeState.Leader ? StorageNodeState.Leader : StorageNodeState.Standalone;
                    }
                    else if (string.Equals("follower", roleText, StringComparison.OrdinalIgnoreCase))
                    {
                        nodeState = StorageNodeState.Follower;
                    }
                    else
                    {
                        // An unrecognised role aborts the whole listing, not just this row.
                        throw new NotSupportedException($"Node state `{roleText}` is not supported.");
                    }

                    var nodeName = (string)row.ColumnValues[2];
                    var generation = new StorageGeneration((string)row.ColumnValues[3]);
                    // The casts expect string, bool? and decimal column values; any other boxed
                    // type throws InvalidCastException.
                    var isUpToDate = (bool?)row.ColumnValues[4];
                    var timeSinceLastSyncMillis = row.ColumnValues[5];
                    TimeSpan? timeSinceLastSync;
                    if (timeSinceLastSyncMillis != null)
                        timeSinceLastSync = TimeSpan.FromMilliseconds((double)(decimal)timeSinceLastSyncMillis);
                    else
                        timeSinceLastSync = null;

                    // Only the leader or standalone row is marked as the current node, since the
                    // query runs on that node.
                    var isCurrentNode = nodeState == StorageNodeState.Leader || nodeState == StorageNodeState.Standalone;
                    var statusDescription = (string)row.ColumnValues[6];
                    var info = new StorageNodeInfo(id, nodeState, nodeName, statusDescription, generation, isUpToDate, timeSinceLastSync, isCurrentNode);
                    l.Add(info);
                }
                return l;
            }
        }

        /// <summary>
        /// Closes the storage engine that the segment cache and event store were built on.
        /// </summary>
        public void Dispose()
        {
            _log.Information("Closing event store");
            _storageEngine.Dispose();
        }
    }
}
