/*
 * Carries the settings a storage node starts with: its initial state, plus an optional cluster
 * listen URI, peer URI, authentication key and node name, each null unless given. The coordinator
 * reads them at construction, and reads the listen URI again when promoting.
 */
namespace Flare.Cluster
{
    public class StorageNodeConfiguration
    {
        public StorageNodeConfiguration(StorageNodeState initialState, string clusterListenUri = default, string peerClusterUri = default, string authenticationKey = default, string nodeName = default)
        {
            InitialState = initialState;
            ClusterListenUri = clusterListenUri;
            PeerClusterUri = peerClusterUri;
            AuthenticationKey = authenticationKey;
            NodeName = nodeName;
        }

        public string ClusterListenUri { get; }
        public string PeerClusterUri { get; }
        public string AuthenticationKey { get; }
        public string NodeName { get; }
        public StorageNodeState InitialState { get; }
    }
}
