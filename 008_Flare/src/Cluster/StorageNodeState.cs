namespace Flare.Cluster
{
    public enum StorageNodeState
    {
        /// <summary>
        /// Zero, so an unset state reads as Standalone.
        /// </summary>
        Standalone = 0,
        Follower,
        Leader
    }
}
