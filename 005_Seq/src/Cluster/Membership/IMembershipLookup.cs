/*
 * Finds cluster members by id; the out node is non-null whenever TryLookupNode returns true.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Seq.Metastore.Cluster;

namespace Seq.Cluster.Membership;

interface IMembershipLookup
{
    Guid? CurrentNodeId { get; }

    bool TryLookupNode(Guid nodeId, [NotNullWhen(true)] out ClusterMember? node);

    Guid[] GetMemberIds();
}
