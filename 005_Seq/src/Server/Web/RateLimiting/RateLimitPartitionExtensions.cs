/*
 * Returns a partition with the same key whose factory wraps each limiter it creates in a
 * MetricReportingRateLimiter for the named policy.
 */
using System.Threading.RateLimiting;

namespace Seq.Server.Web.RateLimiting;

static class RateLimitPartitionExtensions
{
    public static RateLimitPartition<TKey> ReportMetrics<TKey>(this RateLimitPartition<TKey> partition, string policyName)
    {
        return new RateLimitPartition<TKey>(partition.PartitionKey, key =>
            new MetricReportingRateLimiter(policyName, partition.Factory(key)));
    }
}
