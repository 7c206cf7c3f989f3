namespace Seq.Web.RateLimiting;

static class RateLimitedEndpoints
{
    /// <summary>
    /// Endpoints refer to these names when they choose a rate limiting policy.
    /// </summary>
    public const string IngestPolicyName = "Ingest";
    public const string QueryPolicyName = "Query";
}
