/*
 * Names the ingest and query rate-limit policies and keeps one shared UpDownCounter per policy
 * name. The dictionary is built once at type initialization, and only the counters inside it
 * change afterwards.
 */
using Seq.Engine.Diagnostics.Counters;

namespace Seq.Web.RateLimiting;

static class RateLimitedEndpoints
{
    public const string IngestPolicyName = "Ingest";
    public const string QueryPolicyName = "Query";

    /// <summary>
    /// The permits currently held under each policy.
    /// </summary>
    public static IReadOnlyDictionary<string, UpDownCounter> ActiveRequests { get; } = new Dictionary<string, UpDownCounter>
    {
        [IngestPolicyName] = new(),
        [QueryPolicyName] = new()
    };
}
