/*
 * Gives the node id and a snapshot of the cluster generation number.
 */
using System;

namespace Seq.Cluster.Heartbeat;

interface IClusterGenerationStore
{
    Guid NodeId { get; }
    long SnapshotClusterGeneration();
}
