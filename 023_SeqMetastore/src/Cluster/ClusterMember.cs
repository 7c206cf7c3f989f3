namespace Seq.Metastore.Cluster;

/// <summary>
/// A live node as recorded in the cluster state store.
/// </summary>
public readonly record struct ClusterMember(
    Guid Id,
    string ClusterListenUri,
    string InternalListenUri,
    string Name,
    long? ClusterGeneration,
    TimeSpan SinceLastHeartbeat);
