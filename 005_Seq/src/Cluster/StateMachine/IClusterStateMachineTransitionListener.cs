/*
 * Told after each state transition: prior state, trigger, new state, and the current command
 * queue.
 */
using System.Collections.Generic;

namespace Seq.Cluster.StateMachine;

interface IClusterStateMachineTransitionListener
{
    void OnTransitioned(
        ClusterState previousState,
        ClusterTrigger trigger,
        ClusterState currentState,
        IReadOnlyCollection<ClusterCommand> commandQueue);
}
