/*
 * Whether storage runs as a single node or as part of a cluster.
 */
namespace Seq.Engine.Cluster;

public enum StorageNodeType
{
    Standalone = 0,
    Clustered = 1
}
