using System;
using System.Threading;
using System.Threading.Tasks;
using Seq.Cluster.Integration;
using Seq.Web.Authentication;
using Seq.Web.Security;

namespace Seq.Cluster;

/// <summary>
/// A node with no cluster: its services are started straight away and it stays in service.
/// </summary>
sealed class StandaloneNodeType : SeqNodeType
{
    readonly ClusterNodeActiveComponents _activeComponents;
    readonly ServerStatus _serverStatus;
    readonly AspNetCoreDataProtection _aspNetCoreDataProtection;
    readonly Lazy<SeqOidcAuthenticationScheme> _oidc;

    public StandaloneNodeType(ClusterNodeActiveComponents activeComponents, ServerStatus serverStatus, AspNetCoreDataProtection aspNetCoreDataProtection, Lazy<SeqOidcAuthenticationScheme> oidc)
    {
        _activeComponents = activeComponents ?? throw new ArgumentNullException(nameof(activeComponents));
        _serverStatus = serverStatus ?? throw new ArgumentNullException(nameof(serverStatus));
        _aspNetCoreDataProtection = aspNetCoreDataProtection ?? throw new ArgumentNullException(nameof(aspNetCoreDataProtection));
        _oidc = oidc ?? throw new ArgumentNullException(nameof(oidc));
    }

    public override Task RunAsync()
    {
        // The node leads from the start, so, as a clustered node does once promoted, it loads its
        // data protection keys and its OpenID Connect settings from the store.
        _aspNetCoreDataProtection.ReloadKeys();
        _oidc.Value.ApplySettings().GetAwaiter().GetResult();
        _activeComponents.Activate(CancellationToken.None);
        _serverStatus.SetAvailable();
        return Task.CompletedTask;
    }

    public override void RequestTakeOffline()
    {
        throw new InvalidOperationException("Only a cluster node can be taken offline.");
    }
}
