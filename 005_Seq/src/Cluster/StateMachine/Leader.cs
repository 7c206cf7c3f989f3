using System;

namespace Seq.Cluster.StateMachine;

/// <summary>
/// The node that holds the leader lease, as seen by this node.
/// </summary>
readonly record struct Leader(Guid NodeId);
