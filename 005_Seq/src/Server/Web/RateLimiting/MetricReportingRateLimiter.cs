/*
 * Wraps a rate limiter so that each lease it hands out, from either the synchronous or the
 * asynchronous path, adjusts a per-policy count of active requests. The count rises by the permit
 * count when a lease is acquired and falls by the same amount when that lease is disposed.
 * Statistics, idle duration and disposal pass straight to the inner limiter. RateLimitedEndpoints
 * holds the counters, keyed by policy name.
 */
using Seq.Engine.Diagnostics.Counters;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.RateLimiting;
using System.Collections.Generic;
using System;

namespace Seq.Server.Web.RateLimiting;

public class MetricReportingRateLimiter : RateLimiter
{
    readonly string _policyName;
    readonly RateLimiter _rateLimiter;

    public MetricReportingRateLimiter(string policyName, RateLimiter rateLimiter)
    {
        _policyName = policyName;
        _rateLimiter = rateLimiter;
    }

    protected override async ValueTask<RateLimitLease> AcquireAsyncCore(int permitCount, CancellationToken cancellationToken)
    {
        var lease = await _rateLimiter.AcquireAsync(permitCount, cancellationToken);
        // Rejected leases are wrapped too, so callers see the inner IsAcquired and metadata
        // unchanged, but nothing is counted for them.
        return new MetricReportingRateLimitLease(_policyName, permitCount, lease);
    }

    protected override RateLimitLease AttemptAcquireCore(int permitCount)
    {
        var lease = _rateLimiter.AttemptAcquire(permitCount);
        return new MetricReportingRateLimitLease(_policyName, permitCount, lease);
    }

    public override RateLimiterStatistics? GetStatistics()
    {
        return _rateLimiter.GetStatistics();
    }

    public override TimeSpan? IdleDuration => _rateLimiter.IdleDuration;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing this wrapper disposes the inner limiter, so the wrapper owns it.
            _rateLimiter.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        return _rateLimiter.DisposeAsync();
    }

    class MetricReportingRateLimitLease : RateLimitLease
    {
        readonly string _policyName;
        readonly int _permitCount;
        readonly RateLimitLease _rateLimitLease;

        public MetricReportingRateLimitLease(string policyName, int permitCount, RateLimitLease rateLimitLease)
        {
            _policyName = policyName;
            _permitCount = permitCount;
            _rateLimitLease = rateLimitLease;

            // Counting only acquired leases keeps this step balanced with the matching check in
            // Dispose.
            if (_rateLimitLease.IsAcquired)
            {
                // The indexer throws KeyNotFoundException for any policy name other than Ingest or
                // Query.
                RateLimitedEndpoints.ActiveRequests[_policyName].Increment(_permitCount);
            }
        }

        public override bool TryGetMetadata(string metadataName, out object? metadata)
        {
            return _rateLimitLease.TryGetMetadata(metadataName, out metadata);
        }

        public override bool IsAcquired => _rateLimitLease.IsAcquired;
        public override IEnumerable<string> MetadataNames => _rateLimitLease.MetadataNames;

        protected override void Dispose(bool disposing)
        {
            if (_rateLimitLease.IsAcquired)
            {
                // Mirrors the constructor: a lease of 3 permits adds 3 when acquired and removes 3
                // here.
                RateLimitedEndpoints.ActiveRequests[_policyName].Decrement(_permitCount);
            }
            _rateLimitLease.Dispose();
        }
    }
}

static class RateLimitedEndpoints
{
    public const string IngestPolicyName = "Ingest";
    public const string QueryPolicyName = "Query";

    /// <summary>
    /// A fixed set of counters, created once and shared for the whole process; only these two
    /// policy names are valid keys.
    /// </summary>
    public static IReadOnlyDictionary<string, UpDownCounter> ActiveRequests { get; } =
        new Dictionary<string, UpDownCounter>
        {
            { IngestPolicyName, new UpDownCounter() },
            { QueryPolicyName, new UpDownCounter() },
        };
}
