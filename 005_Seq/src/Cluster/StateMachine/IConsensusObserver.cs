/*
 * Consensus events: a lease with its expiry, an identified leader, or a vacancy.
 */
using Seq.Engine.Time;

namespace Seq.Cluster.StateMachine;

interface IConsensusObserver
{
    void OnLeaseObtained(Instant expiry);
    void OnLeaderIdentified(Leader leader);
    void OnVacancyObserved();
}
