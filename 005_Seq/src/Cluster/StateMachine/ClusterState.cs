namespace Seq.Cluster.StateMachine;

/// <summary>
/// The role this node plays in the cluster, as decided by the state machine.
/// </summary>
abstract record ClusterState;
