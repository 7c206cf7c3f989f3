/*
 * Triggers for the cluster state machine, numbered from zero in declaration order.
 */
namespace Seq.Cluster.StateMachine;

enum ClusterTrigger
{
    LeaseObtained,
    LeaderIdentified,
    VacancyObserved,
    LeaseExpired,
    TakeOfflineRequested,
    FlushCompleted
}
