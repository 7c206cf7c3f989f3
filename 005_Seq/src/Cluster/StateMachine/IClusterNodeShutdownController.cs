/*
 * Shutdown hooks: signal that a flush completed, and exit.
 */
namespace Seq.Cluster.StateMachine;

interface IClusterNodeShutdownController
{
    void FlushCompleted();
    void Exit();
}
