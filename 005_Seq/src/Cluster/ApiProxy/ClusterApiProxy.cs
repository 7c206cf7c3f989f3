using System;
using Seq.Cluster.Membership;

namespace Seq.Cluster.ApiProxy;

/// <summary>
/// Whether API requests arriving at this node are forwarded to the leader, and where. Enabled with
/// no leader, requests are refused instead of being handled locally.
/// </summary>
sealed class ClusterApiProxy
{
    readonly IMembershipLookup _membershipLookup;
    readonly object _sync = new();
    bool _enabled;
    Guid? _leaderNodeId;

    public ClusterApiProxy(IMembershipLookup membershipLookup)
    {
        _membershipLookup = membershipLookup;
    }

    public void Enable(Guid? leaderNodeId)
    {
        lock (_sync)
        {
            _enabled = true;
            _leaderNodeId = leaderNodeId;
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            _enabled = false;
            _leaderNodeId = null;
        }
    }

    public bool IsEnabled(out Uri? destinationUri)
    {
        bool enabled;
        Guid? leaderNodeId;
        lock (_sync)
        {
            enabled = _enabled;
            leaderNodeId = _leaderNodeId;
        }

        destinationUri = null;
        if (enabled && leaderNodeId.HasValue && _membershipLookup.TryLookupNode(leaderNodeId.Value, out var leader))
            destinationUri = new Uri(leader.Value.InternalListenUri);

        return enabled;
    }
}
