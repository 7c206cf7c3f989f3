/*
 * Replaces a partition's factory so each limiter it creates is wrapped in a
 * MetricReportingRateLimiter for the given policy, keeping the partition key unchanged.
 */
using System.Threading.RateLimiting;

namespace Seq.Web.RateLimiting
{
    static class RateLimitPartitionExtensions
    {
        public static RateLimitPartition<TKey> ReportMetrics<TKey>(this RateLimitPartition<TKey> partition, string policyName)
        {
            return new RateLimitPartition<TKey>(partition.PartitionKey, key => new MetricReportingRateLimiter(
                policyName,
                partition.Factory(key)));
        }
    }
}
