using System;
using System.Threading;
using System.Threading.Tasks;
using Seq.Cluster.Integration;

namespace Seq.Cluster;

/// <summary>
/// A node with no cluster: its services are started straight away and it stays in service.
/// </summary>
sealed class StandaloneNodeType : SeqNodeType
{
    readonly ClusterNodeActiveComponents _activeComponents;
    readonly ServerStatus _serverStatus;

    public StandaloneNodeType(ClusterNodeActiveComponents activeComponents, ServerStatus serverStatus)
    {
        _activeComponents = activeComponents ?? throw new ArgumentNullException(nameof(activeComponents));
        _serverStatus = serverStatus ?? throw new ArgumentNullException(nameof(serverStatus));
    }

    public override Task RunAsync()
    {
        _activeComponents.Activate(CancellationToken.None);
        _serverStatus.SetAvailable();
        return Task.CompletedTask;
    }

    public override void RequestTakeOffline()
    {
        throw new InvalidOperationException("Only a cluster node can be taken offline.");
    }
}
