/*
 * A ClusterCommand record that carries the Leader it was issued for.
 */
namespace Seq.Cluster.StateMachine.Commands;

sealed record FollowCommand(Leader Leader) : ClusterCommand;
