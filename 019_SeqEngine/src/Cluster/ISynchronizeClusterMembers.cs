/*
 * Contract for upserting and deleting cluster nodes by id and listen URI.
 */
using System;

namespace Seq.Engine.Cluster;

public interface ISynchronizeClusterMembers
{
    void NodeUpsert(Guid nodeId, string clusterListenUri);
    void NodeDelete(Guid nodeId);
    Guid NodeId { get; }
}
