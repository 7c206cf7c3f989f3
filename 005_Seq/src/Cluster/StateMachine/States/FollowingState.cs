/*
 * A ClusterState record that holds the Leader this node sees.
 */
namespace Seq.Cluster.StateMachine.States;

sealed record FollowingState(Leader Leader) : ClusterState;
