/*
 * Two-step receive: the command is non-null when TryBeginReceive is true, then handed back to
 * EndReceive.
 */
using System.Diagnostics.CodeAnalysis;

namespace Seq.Cluster.StateMachine;

interface IClusterCommandQueue
{
    bool TryBeginReceive([NotNullWhen(true)] out ClusterCommand? command);
    void EndReceive(ClusterCommand command);
}
