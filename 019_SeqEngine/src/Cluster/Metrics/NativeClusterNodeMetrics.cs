/*
 * Reports three cluster point metrics from the sys_leader_state rows of the event store.
 * ReadMetrics reads each row's role, sync age in milliseconds and up-to-date flag, and treats a
 * missing flag as up to date. The fresh count is one for the leader plus followers that are up to
 * date or synced within 5 seconds. The replication age is the smallest follower age, in seconds.
 * Any value that cannot be computed, for example when no rows are returned, is reported as
 * unavailable.
 */
using System;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Engine.Events;

namespace Seq.Engine.Cluster.Metrics;

public class NativeClusterNodeMetrics(IEventStore eventStore) : IMetricsSource
{
    const string ScopeName = "Seq.Cluster.Node";

    const uint FreshDataAgeLimitSeconds = 5;

    public IEnumerable<Metric> ReadMetrics()
    {
        long? upToDate = null;
        long? fresh = null;
        long? minLatestDataAge = null;
        var clusterMemberStates = eventStore.Query(
                "select role, time_since_completed_sync_started_millis, is_up_to_date from sys_leader_state",
                new object?[3])
            .Select(row => (role: (string)row.ColumnValues[0]!,
                            dataAgeMillis: row.ColumnValues[1] is not null ? Convert.ToInt64(row.ColumnValues[1]) : (long?)null,
                            isUpToDate: (bool?)row.ColumnValues[2] ?? true))
            .ToList();
        if (clusterMemberStates.Count > 0)
        {
            // This counts every row, leader included, whose flag is true or null.
            upToDate = clusterMemberStates.Count(row => row.isUpToDate);

            // The leader count would typically be 1 at any given time if a leader has been selected.
            var leaderCount = 1;
            var followerStates = clusterMemberStates.Where(n => n.role == "follower").ToList();
            // Example: two followers, not up to date, aged 3000 and 8000 ms. Only 3000 is under
            // 5000, so fresh = 1 + 1 = 2. A null age compares false.
            fresh = leaderCount + followerStates.Count(row => row.isUpToDate || row.dataAgeMillis < FreshDataAgeLimitSeconds * 1000);

            if (followerStates.Count > 0)
            {
                // Minimum data age among the follower nodes.
                minLatestDataAge = followerStates.Min(row => row.dataAgeMillis);
            }
        }

        // The age in milliseconds is divided by 1000, so 2500 becomes 2.5 seconds.
        return
        [
            new Metric(ScopeName, "seq.cluster.member.fresh.count", MetricKind.Point,
                $"The number of active cluster nodes with data age better than {FreshDataAgeLimitSeconds} seconds. This includes " +
                "the leader node itself.",
                fresh.HasValue ? new StoredInt64MetricValue(fresh.Value) : UnavailableMetricValue.Value,
                "{node}", null),
            new Metric(ScopeName, "seq.cluster.member.up_to_date.count", MetricKind.Point,
                "The number of active cluster nodes that carry precisely the same data as the leader node. This " +
                "includes the leader node itself. This value is important during graceful fail-over, but is not " +
                "useful otherwise because of regular fluctuations owing to propagation of the cluster " +
                "informational generation.",
                upToDate.HasValue ? new StoredInt64MetricValue(upToDate.Value) : UnavailableMetricValue.Value,
                "{node}", null),
            new Metric(
                ScopeName,
                "seq.cluster.replication.age",
                MetricKind.Point,
                "The time since the most up-to-date cluster node last synchronized.",
                minLatestDataAge.HasValue ? new StoredDoubleMetricValue(minLatestDataAge.Value / (double)1000) : UnavailableMetricValue.Value,
                "s", null)
        ];
    }
}
