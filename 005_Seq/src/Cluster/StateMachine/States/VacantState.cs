/*
 * A ClusterState record that carries no data of its own.
 */
namespace Seq.Cluster.StateMachine.States;

sealed record VacantState : ClusterState;
