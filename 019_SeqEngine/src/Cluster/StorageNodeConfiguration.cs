namespace Seq.Engine.Cluster;

public class StorageNodeConfiguration
{
	public string? ClusterListenUri { get; }
	public string NodeName { get; }
	public StorageNodeType Type { get; }

	/// <summary>
	/// ClusterListenUri may be null only for single-node use; promotion and clustered construction
	/// require it.
	/// </summary>
	public StorageNodeConfiguration(StorageNodeType type, string nodeName, string? clusterListenUri = null)
	{
		Type = type;
		ClusterListenUri = clusterListenUri;
		NodeName = nodeName;
	}
}
