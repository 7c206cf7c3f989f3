/*
 * A ClusterCommand record that carries no data of its own.
 */
namespace Seq.Cluster.StateMachine.Commands;

sealed record PromoteCommand : ClusterCommand;
