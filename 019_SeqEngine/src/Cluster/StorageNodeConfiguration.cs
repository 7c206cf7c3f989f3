/*
 * Holds a storage node's start-up settings: node type, name and listen URI, plus, for clustered
 * nodes, the initial state, peer URI and authentication key.
 */
namespace Seq.Engine.Cluster;

public class StorageNodeConfiguration
{
	public string? ClusterListenUri { get; }
	public string NodeName { get; }
	public StorageNodeType Type { get; }
	public StorageNodeState InitialState { get; }
	public string? PeerClusterUri { get; }
	public string? AuthenticationKey { get; }

	/// <summary>
	/// Leaves InitialState at its default and PeerClusterUri and AuthenticationKey null, so only
	/// the type, name and listen URI are set.
	/// </summary>
	public StorageNodeConfiguration(StorageNodeType type, string nodeName, string? clusterListenUri = null)
	{
		Type = type;
		ClusterListenUri = clusterListenUri;
		NodeName = nodeName;
	}

	/// <summary>
	/// A node that starts in the given state; any state but Standalone is clustered.
	/// </summary>
	public StorageNodeConfiguration(StorageNodeState initialState, string? clusterListenUri, string? peerClusterUri, string? authenticationKey, string? nodeName)
		: this(initialState == StorageNodeState.Standalone ? StorageNodeType.Standalone : StorageNodeType.Clustered, nodeName!, clusterListenUri)
	{
		InitialState = initialState;
		PeerClusterUri = peerClusterUri;
		AuthenticationKey = authenticationKey;
	}
}
