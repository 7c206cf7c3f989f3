/*
 * Checks the PostgreSQL cluster state store against a temporary schema. Members register, then
 * re-register with a new generation and endpoints, and then compete for one leader lease. A leader
 * keeps the lease while it renews it, a rival's claim returns the current holder's id, and
 * truncating the lease lets the rival take over. The schema is disposed only when a connection
 * string is set.
 */
using Seq.Metastore.Postgres;
using Seq.Tests.DocumentStore;
using Xunit;

namespace Seq.Tests.Metastore;

public class ClusterStateStoreTests : IDisposable
{
    readonly TemporarySchema _schema = new();

    public void Dispose()
    {
        if (PostgresFactAttribute.ConnectionString != null)
            _schema.Dispose();
    }

    [PostgresFact]
    public async Task MembersShareOneLeaderLease()
    {
        using var store = new PostgresClusterStateStore(PostgresFactAttribute.ConnectionString!, _schema.Name);
        var first = Guid.NewGuid();
        var second = Guid.NewGuid();
        var lease = TimeSpan.FromMinutes(1);
        var backoff = TimeSpan.FromSeconds(1);

        await store.UpdateMembership(first, 1, "first", "https://first:5341", "https://first:5342");
        await store.UpdateMembership(second, 1, "second", "https://second:5341", "https://second:5342");
        // Re-registering the second member with generation 2 updates its entry rather than adding
        // one, so two members are fetched below, with the new listen URI.
        await store.UpdateMembership(second, 2, "second", "https://second:5441", "https://second:5342");

        var members = await store.FetchMembers();
        Assert.Equal(["first", "second"], members.Select(m => m.Name).Order());
        var member = members.Single(m => m.Id == second);
        Assert.Equal(2, member.ClusterGeneration);
        Assert.Equal("https://second:5441", member.ClusterListenUri);
        Assert.True(member.SinceLastHeartbeat < TimeSpan.FromSeconds(10));

        // UpdateLeader returns the id of whoever holds the lease after the call: first claims it,
        // second's claim returns first, and first's renewal keeps it.
        Assert.Equal(first, await store.UpdateLeader(first, lease, 1, backoff));
        Assert.Equal(first, await store.UpdateLeader(second, lease, 2, backoff));
        Assert.Equal(first, await store.UpdateLeader(first, lease, 1, backoff));

        // Once the lease is truncated, second's claim wins, and first's next claim returns second.
        await store.TruncateLease(first);
        Assert.Equal(second, await store.UpdateLeader(second, lease, 2, backoff));
        Assert.Equal(second, await store.UpdateLeader(first, lease, 1, backoff));

        // Both members have just sent heartbeats, so cleaning membership leaves both in place.
        await store.CleanMembership();
        Assert.Equal(2, (await store.FetchMembers()).Count);
    }
}
