using System;
using Seq.Cluster.Membership;

namespace Seq.Cluster.ApiProxy;

/// <summary>
/// Decides whether API requests are passed on to the leader. A node starts out proxying, with no
/// leader known, until it is either told whom to follow or promoted.
/// </summary>
sealed class ClusterApiProxy
{
    readonly IMembershipLookup _membership;
    readonly object _sync = new();
    bool _isEnabled = true;
    Guid? _leaderNodeId;

    public ClusterApiProxy(IMembershipLookup membership)
    {
        _membership = membership ?? throw new ArgumentNullException(nameof(membership));
    }

    public void Enable(Guid? leaderNodeId)
    {
        lock (_sync)
        {
            _isEnabled = true;
            _leaderNodeId = leaderNodeId;
        }
    }

    public void Disable()
    {
        lock (_sync)
        {
            _isEnabled = false;
            _leaderNodeId = null;
        }
    }

    /// <summary>
    /// The destination is null while proxying with no leader, or with a leader whose internal API
    /// address is not yet known from membership.
    /// </summary>
    public bool IsEnabled(out Uri? destinationUri)
    {
        Guid? leaderNodeId;
        lock (_sync)
        {
            destinationUri = null;
            if (!_isEnabled)
                return false;

            leaderNodeId = _leaderNodeId;
        }

        if (leaderNodeId != null && _membership.TryLookupNode(leaderNodeId.Value, out var leader))
            destinationUri = new Uri(leader.Value.InternalListenUri);

        return true;
    }
}
