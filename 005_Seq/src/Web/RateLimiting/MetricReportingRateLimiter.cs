/*
 * Wraps another rate limiter so each lease it grants also updates a per-policy active request
 * count. The count goes up when a granted lease is created and back down when that lease is
 * disposed.
 */
using System.Threading.RateLimiting;

namespace Seq.Web.RateLimiting
{
    public class MetricReportingRateLimiter(string policyName, RateLimiter rateLimiter) : RateLimiter
    {
        readonly string _policyName = policyName;
        readonly RateLimiter _rateLimiter = rateLimiter;

        /// <summary>
        /// Both acquire paths wrap the underlying lease, so counting happens whether the caller
        /// waits or only attempts.
        /// </summary>
        protected override async ValueTask<RateLimitLease> AcquireAsyncCore(int permitCount, CancellationToken cancellationToken)
        {
            var underlying = await _rateLimiter.AcquireAsync(permitCount, cancellationToken);
            return new MetricReportingRateLimitLease(_policyName, permitCount, underlying);
        }

        protected override RateLimitLease AttemptAcquireCore(int permitCount)
        {
            var underlying = _rateLimiter.AttemptAcquire(permitCount);
            return new MetricReportingRateLimitLease(_policyName, permitCount, underlying);
        }

        /// <summary>
        /// Statistics and idle time come straight from the wrapped limiter; the wrapper keeps no
        /// state of its own beyond the policy name.
        /// </summary>
        public override RateLimiterStatistics? GetStatistics()
        {
            return _rateLimiter.GetStatistics();
        }

        public override TimeSpan? IdleDuration => _rateLimiter.IdleDuration;

        /// <summary>
        /// The wrapper owns the inner limiter, so disposing the wrapper also disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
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

                // Only granted leases are counted. For example, a lease of 3 permits adds 3 to the
                // policy's counter, while a rejected lease adds nothing.
                if (_rateLimitLease.IsAcquired)
                {
                    RateLimitedEndpoints.ActiveRequests[_policyName].Increment(_permitCount);
                }
            }

            public override bool TryGetMetadata(string metadataName, out object? metadata)
            {
                return _rateLimitLease.TryGetMetadata(metadataName, out metadata);
            }

            public override bool IsAcquired => _rateLimitLease.IsAcquired;

            public override IEnumerable<string> MetadataNames => _rateLimitLease.MetadataNames;

            /// <summary>
            /// IsAcquired is checked before the inner lease is disposed, so the decrement mirrors
            /// the increment made in the constructor.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (_rateLimitLease.IsAcquired)
                {
                    RateLimitedEndpoints.ActiveRequests[_policyName].Decrement(_permitCount);
                }

                _rateLimitLease.Dispose();
            }
        }
    }
}
