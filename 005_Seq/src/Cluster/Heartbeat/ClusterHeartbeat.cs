/*
 * Runs a background heartbeat. Each round records this node's membership and tries to take or
 * renew the leader lease in the shared cluster state store. The round then reports the result to
 * the consensus observer and passes the fetched member list to the membership observer. Rounds
 * start no faster than a fixed minimum period. A failed round is counted in metrics and possibly
 * logged, but the loop keeps going. Once cancellation is seen, the loop exits and this node's
 * lease record is truncated.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Seq.Cluster.Membership;
using Seq.Cluster.StateMachine;
using Seq.Cluster.StateMachine.Extensions;
using Seq.Config;
using Seq.Engine.Cluster.Metrics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Time;
using Seq.Metastore.Cluster;
using Seq.Util;
using Serilog;

namespace Seq.Cluster.Heartbeat;

class ClusterHeartbeat
{
    readonly IConsensusObserver _clusterState;
    readonly ClusterStateStore _clusterStateStore;
    readonly IClusterGenerationStore _clusterGenerationStore;
    readonly IClock _clock;
    readonly IMembershipObserver _membershipObserver;
    readonly ILogger _log;
    readonly TimeSpan _leaderLeaseDuration;
    readonly DebouncingExceptionFilter _exceptionFilter;
    readonly string _nodeName;
    readonly string _clusterUri;
    readonly string _apiUri;

    /// <summary>
    /// This is the minimum time from the start of one round to the start of the next. Four times
    /// this value, 1268 ms, is also passed to UpdateLeader.
    /// </summary>
    static TimeSpan HeartbeatMinPeriod { get; } = TimeSpan.FromMilliseconds(317);

    public ClusterHeartbeat(
        IConsensusObserver heartbeatListener,
        ClusterStateStore clusterStateStore,
        IClusterGenerationStore clusterGenerationStore,
        IClock clock,
        IMembershipObserver membershipObserver,
        SeqConfig config)
    {
        _clusterState = heartbeatListener;
        _clusterStateStore = clusterStateStore;
        _clusterGenerationStore = clusterGenerationStore;
        _clock = clock;
        // The filter is built with a ten-second span. ShouldRecord decides which round errors
        // reach the log, while every failure still reaches the metrics.
        _exceptionFilter = new(clock, TimeSpan.FromSeconds(10));
        _membershipObserver = membershipObserver;

        _log = Log.ForContext<ClusterHeartbeat>();

        var cluster = config.Cluster;
        var api = config.Api;
        _nodeName = cluster.GetEffectiveNodeName();
        _apiUri = cluster.GetEffectiveInternalApiUri(api);
        _clusterUri = cluster.GetEffectiveClusterListenUri(api);
        _leaderLeaseDuration = cluster.GetEffectiveLeaderLeaseDuration();
    }

    public Task RunAsync(CancellationToken cancel)
    {
        _log.Information("Heartbeat starting with leader lease duration {LeaderLeaseDuration}", _leaderLeaseDuration);
        // If the token is already cancelled, Task.Run never starts Beat, so the lease truncation
        // at its end doesn't run either.
        return Task.Run(() => Beat(cancel), cancel);
    }

    async Task Beat(CancellationToken cancel)
    {
        try
        {
            var counter = 0;
            while (!cancel.IsCancellationRequested)
            {
                counter++;
                var heartbeatStart = _clock.MonotonicNow;

                var metricAttributes = FallibleAttributes.Success;

                // A failed round is not fatal: the exception is recorded and the loop carries on.
                try
                {
                    await BeatOnce(counter);
                    await SyncNodeMembers();
                }
                catch (Exception ex)
                {
                    metricAttributes = FallibleAttributes.Failure(ex);
                    
                    if (_exceptionFilter.ShouldRecord(ex))
                        _log.Error(ex, "Error occurred in cluster heartbeat");
                }

                var heartbeatDuration = _clock.MonotonicNow.Subtract(heartbeatStart);
                ClusterNodeMetrics.HeartbeatDuration.Record(heartbeatDuration, metricAttributes);
                // For example, a round taking 100 ms waits 217 ms, so rounds start 317 ms apart. A
                // round taking 400 ms waits zero, and the next round starts at once. The delay
                // doesn't observe the token, so cancellation is only seen at the next loop check.
                var delay = TimeSpan.FromTicks(Math.Max(HeartbeatMinPeriod.Ticks - heartbeatDuration.Ticks, 0));
                await _clock.DelayAsync(delay);
            }
        }
        catch (Exception ex)
        {
            Program.Terminate(ex, "Heartbeat process failed");
        }

        // This is reached once the loop ends, and it truncates the lease record for this node's
        // id.
        await _clusterStateStore.TruncateLease(_clusterGenerationStore.NodeId);
    }

    protected async Task BeatOnce(int counter)
    {
        // One generation snapshot is used for both the membership update and the leader update in
        // this round.
        var clusterGeneration = _clusterGenerationStore.SnapshotClusterGeneration();
        await _clusterStateStore.UpdateMembership(_clusterGenerationStore.NodeId, clusterGeneration, _nodeName, _clusterUri, _apiUri);
        // The expiry is computed before UpdateLeader is called, so time spent in that call counts
        // against the local lease rather than extending it.
        var expiry = _clock.MonotonicNow.Add(_leaderLeaseDuration);
        var maybeLeaseHolder = await _clusterStateStore.UpdateLeader(_clusterGenerationStore.NodeId, _leaderLeaseDuration, clusterGeneration, HeartbeatMinPeriod * 4);
        // A null holder means the lease is vacant. This node's own id means it holds the lease
        // until the computed expiry. Any other id is reported as the current leader.
        if (maybeLeaseHolder == null)
        {
            ClusterNodeMetrics.LeadershipObservations.Increment(ClusterNodeMetrics.LeadershipAttributes.Vacant);
            _clusterState.OnVacancyObserved();
        }
        else if (maybeLeaseHolder == _clusterGenerationStore.NodeId)
        {
            ClusterNodeMetrics.LeadershipObservations.Increment(ClusterNodeMetrics.LeadershipAttributes.LeaseObtained);
            _clusterState.OnLeaseObtained(expiry);
        }
        else
        {
            ClusterNodeMetrics.LeadershipObservations.Increment(ClusterNodeMetrics.LeadershipAttributes.LeaderIdentified);
            _clusterState.OnLeaderIdentified(new Leader(maybeLeaseHolder.Value));
        }

        // On every 1729th round, for example rounds 1729 and 3458, the membership table is also
        // cleaned.
        if (counter % 1729 == 0)
        {
            await _clusterStateStore.CleanMembership();
            ClusterNodeMetrics.MembershipCleaned.Increment();
        }
    }
    
    async Task SyncNodeMembers()
    {
        var members = await _clusterStateStore.FetchMembers();
        
        ClusterNodeMetrics.MembershipTableSize.Measure(members.Count);
        // MembershipTableSize counts rows, while this metric counts distinct names, so rows
        // sharing a name count once.
        ClusterNodeMetrics.ClusterMemberCount.Measure(members.Select(member => member.Name).Distinct().Count());
        
        _membershipObserver.OnMembersFetched(members);
    }
}
