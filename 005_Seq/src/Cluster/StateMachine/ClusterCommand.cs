namespace Seq.Cluster.StateMachine;

/// <summary>
/// Work that the state machine asks the command handler to carry out, in queue order.
/// </summary>
abstract record ClusterCommand;
