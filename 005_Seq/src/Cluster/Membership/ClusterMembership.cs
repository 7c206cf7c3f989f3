using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Seq.Metastore.Cluster;

namespace Seq.Cluster.Membership;

/// <summary>
/// The members seen in the most recent fetch from the cluster state store. Where the store holds
/// several rows for one node, the one with the most recent heartbeat is kept.
/// </summary>
sealed class ClusterMembership : IMembershipLookup, IMembershipObserver
{
    volatile IReadOnlyDictionary<Guid, ClusterMember> _members = new Dictionary<Guid, ClusterMember>();

    public Guid? CurrentNodeId { get; set; }

    public void OnMembersFetched(IReadOnlyCollection<ClusterMember> members)
    {
        _members = members
            .GroupBy(m => m.Id)
            .ToDictionary(g => g.Key, g => g.MinBy(m => m.SinceLastHeartbeat));
    }

    public bool TryLookupNode(Guid nodeId, [NotNullWhen(true)] out ClusterMember? node)
    {
        if (_members.TryGetValue(nodeId, out var member))
        {
            node = member;
            return true;
        }

        node = null;
        return false;
    }

    public Guid[] GetMemberIds() => _members.Keys.ToArray();
}
