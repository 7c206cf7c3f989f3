/*
 * Feeds two successive member lists to the storage-synchronized observer, then checks the calls it
 * makes on a recording storage and which nodes the membership can then resolve.
 */
using Seq.Cluster.Membership;
using Seq.Engine.Cluster;
using Seq.Engine.Time;
using Seq.Metastore.Cluster;

namespace Seq.Tests.Cluster;

public class MembershipTests
{
    class RecordingStorage : ISynchronizeClusterMembers
    {
        public Guid NodeId { get; } = Guid.NewGuid();
        public List<string> Calls { get; } = [];
        public void NodeUpsert(Guid nodeId, string clusterListenUri) => Calls.Add($"upsert {nodeId} {clusterListenUri}");
        public void NodeDelete(Guid nodeId) => Calls.Add($"delete {nodeId}");
    }

    /// <summary>
    /// Builds a member with a given cluster listen URI and heartbeat age; the other addresses and
    /// the name are derived from the id.
    /// </summary>
    static ClusterMember Member(Guid id, string listenUri, int secondsSinceHeartbeat = 0) =>
        new(id, listenUri, "http://" + id.ToString("n") + ":5341", "node-" + id.ToString("n")[..4], 1, TimeSpan.FromSeconds(secondsSinceHeartbeat));

    [Fact]
    public void PeersAreSynchronizedIntoStorageAndTheLatestRowOfEachIsLookedUp()
    {
        var storage = new RecordingStorage();
        var membership = new ClusterMembership();
        var observer = new StorageSynchronizedMembershipObserver(membership, storage, SystemClock.Instance);
        var peer = Guid.NewGuid();
        var departing = Guid.NewGuid();

        // The current node appears in both lists but is never upserted. The peer appears twice,
        // and only its row with the 1-second heartbeat age, not the one aged 20 seconds, is
        // written.
        observer.OnMembersFetched([Member(storage.NodeId, "ws://self:6341"), Member(peer, "ws://old:6341", 20), Member(peer, "ws://peer:6341", 1), Member(departing, "ws://gone:6341")]);
        // The departing node is missing from this second list, so it is deleted; the peer's
        // unchanged row is not written again.
        observer.OnMembersFetched([Member(storage.NodeId, "ws://self:6341"), Member(peer, "ws://peer:6341")]);

        Assert.Equal([$"upsert {peer} ws://peer:6341", $"upsert {departing} ws://gone:6341", $"delete {departing}"], storage.Calls);
        Assert.Equal(storage.NodeId, membership.CurrentNodeId);
        Assert.True(membership.TryLookupNode(peer, out var found));
        Assert.Equal("ws://peer:6341", found.Value.ClusterListenUri);
        Assert.False(membership.TryLookupNode(departing, out _));
    }
}
