using Seq.Engine.Time;

namespace Seq.Cluster.StateMachine.States;

/// <summary>
/// Still the storage leader, but the lease lapsed and writes are stopped until it is renewed or lost.
/// </summary>
sealed record SuspendedState(Instant LeaseExpiry) : ClusterState;
