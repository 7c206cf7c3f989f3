/*
 * Forwards each membership fetch to ClusterMembership, then compares the fetched peers with the
 * listen URIs last written to native storage. It calls NodeUpsert only for new or changed peers
 * and NodeDelete for peers missing from the fetch, so an empty fetch deletes every known peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Engine.Cluster;
using Seq.Engine.Time;
using Seq.Metastore.Cluster;

namespace Seq.Cluster.Membership;

/// <summary>
/// Passes each fetch on to the membership lookup, and keeps the peers known to native storage in
/// step with it: new or moved peers are upserted, departed ones deleted.
/// </summary>
sealed class StorageSynchronizedMembershipObserver : IMembershipObserver
{
    readonly ClusterMembership _membership;
    readonly ISynchronizeClusterMembers _storage;
    readonly IClock _clock;
    /// <summary>
    /// Records what this observer has written to storage, keyed by node id. It starts empty, so the
    /// first fetch upserts every peer.
    /// </summary>
    readonly Dictionary<Guid, string> _synchronized = new();

    public StorageSynchronizedMembershipObserver(ClusterMembership membership, ISynchronizeClusterMembers storage, IClock clock)
    {
        _membership = membership ?? throw new ArgumentNullException(nameof(membership));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Tells the lookup which node is the local one.
        _membership.CurrentNodeId = storage.NodeId;
    }

    public void OnMembersFetched(IReadOnlyCollection<ClusterMember> members)
    {
        _membership.OnMembersFetched(members);

        // The local node is excluded. Where one node has several rows, the URI from the freshest
        // heartbeat wins, which is the same row ClusterMembership keeps.
        var peers = members
            .Where(m => m.Id != _storage.NodeId)
            .GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.MinBy(m => m.SinceLastHeartbeat).ClusterListenUri);

        foreach (var (id, listenUri) in peers)
        {
            if (_synchronized.TryGetValue(id, out var known) && known == listenUri)
                continue;

            _storage.NodeUpsert(id, listenUri);
            _synchronized[id] = listenUri;
        }

        // Departed ids are copied to a list first because the loop removes entries from the
        // dictionary it is scanning.
        foreach (var departed in _synchronized.Keys.Where(id => !peers.ContainsKey(id)).ToList())
        {
            _storage.NodeDelete(departed);
            _synchronized.Remove(departed);
        }
    }
}
