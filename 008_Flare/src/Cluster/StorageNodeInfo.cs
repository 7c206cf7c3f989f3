/*
 * Describes one storage node as listed by the coordinator: identity, state, name, status text,
 * generation, sync freshness, and whether it is the node answering. All values are fixed at
 * construction. The generation, status text and nullable fields are null in the placeholder a
 * follower returns for itself.
 */
using System;

namespace Flare.Cluster
{
    public class StorageNodeInfo
    {
        public StorageNodeInfo(StorageNodeId id, StorageNodeState state, string name, string statusDescription, StorageGeneration generation, bool? isUpToDate, TimeSpan? timeSinceLastSync, bool isCurrentNode)
        {
            Id = id;
            State = state;
            Name = name;
            StatusDescription = statusDescription;
            Generation = generation;
            IsUpToDate = isUpToDate;
            TimeSinceLastSync = timeSinceLastSync;
            IsCurrentNode = isCurrentNode;
        }

        public StorageNodeId Id { get; }
        public StorageNodeState State { get; }
        public string Name { get; }
        public string StatusDescription { get; }
        public StorageGeneration Generation { get; }
        public bool? IsUpToDate { get; }
        public TimeSpan? TimeSinceLastSync { get; }
        public bool IsCurrentNode { get; }
    }
}
