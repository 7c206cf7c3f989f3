/*
 * Defines a cluster node's roles, its protocol states and the operations it exposes: role and
 * service queries, promotion, demotion, proxy target, peer listing, listener registration and log
 * reading.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Seq.Server.Features.Diagnostics;

namespace Seq.Cluster;

enum ClusterNodeRole { Standalone, Follower, Leader }

enum ClusterNodeProtocolState
{
    Starting,
    Online,
    DrainingWrites,
    FlushingStorage,
    DrainingReads,
    WaitingForFollowers,
    HangingUp,
    Offline
}

interface IClusterNode
{
    ClusterNodeRole Role { get; }

    [PublicAPI]
    bool IsInService { get; }

    Uri ProxyToUri();
    void AddNodeStateListener(INodeStateListener listener);
    void Promote();
    void Demote();
    IEnumerable<SeqNodeInfo> GetClusterNodes();
    ILogEventSinkReader LogReader();
}
