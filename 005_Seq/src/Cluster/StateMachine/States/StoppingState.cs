using Seq.Engine.Time;

namespace Seq.Cluster.StateMachine.States;

/// <summary>
/// The leader is being taken offline and waits for followers to catch up before it hands over.
/// </summary>
sealed record StoppingState(Instant LeaseExpiry) : ClusterState;
