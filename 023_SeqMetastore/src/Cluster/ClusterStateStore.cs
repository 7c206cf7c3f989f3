namespace Seq.Metastore.Cluster;

/// <summary>
/// Shared record of cluster membership and of the leader lease, kept in the metastore database.
/// </summary>
public abstract class ClusterStateStore : IDisposable
{
    /// <summary>
    /// How long a node stays a member after its last membership update.
    /// </summary>
    protected TimeSpan MembershipDuration { get; } = TimeSpan.FromSeconds(30);

    public abstract Task UpdateMembership(Guid nodeId, long clusterGeneration, string name, string clusterListenUri, string internalListenUri);

    /// <summary>
    /// Takes or renews the lease for this node if it may, and returns the node holding the lease,
    /// or null when none holds it.
    /// </summary>
    public abstract Task<Guid?> UpdateLeader(Guid nodeId, TimeSpan leaseDuration, long clusterGeneration, TimeSpan followerBackoff);

    public abstract Task CleanMembership();

    public abstract Task TruncateLease(Guid nodeId);

    public abstract Task<IReadOnlyCollection<ClusterMember>> FetchMembers();

    public abstract void Dispose();
}
