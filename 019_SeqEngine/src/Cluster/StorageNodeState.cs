/*
 * Role of a storage node in a cluster; Standalone is explicitly 0, so default.
 */
namespace Seq.Engine.Cluster;

public enum StorageNodeState
{
    Standalone = 0,
    Follower,
    Leader
}
