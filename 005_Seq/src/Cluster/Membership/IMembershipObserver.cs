/*
 * Callback receiving a collection of fetched cluster members.
 */
using System.Collections.Generic;
using Seq.Metastore.Cluster;

namespace Seq.Cluster.Membership;

interface IMembershipObserver
{
    void OnMembersFetched(IReadOnlyCollection<ClusterMember> members);
}
