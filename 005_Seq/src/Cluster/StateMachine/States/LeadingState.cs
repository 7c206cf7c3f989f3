using Seq.Engine.Time;

namespace Seq.Cluster.StateMachine.States;

/// <summary>
/// IsNewTerm is true only on the transition that obtained the lease; renewals carry false.
/// </summary>
sealed record LeadingState(Instant LeaseExpiry, bool IsNewTerm) : ClusterState;
