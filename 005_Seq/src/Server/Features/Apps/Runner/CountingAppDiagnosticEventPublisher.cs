/*
 * Decorates another diagnostic event publisher: each publish is forwarded unchanged and then
 * recorded in a rate counter, whose per-minute rate is exposed.
 */
using System;
using Flare.Diagnostics.Counters;
using Seq.Server.Data.Inputs;

namespace Seq.Server.Features.Apps.Runner
{
    class CountingAppDiagnosticEventPublisher : IAppDiagnosticEventPublisher
    {
        readonly IAppDiagnosticEventPublisher _inner;

        readonly RateCounter _publishRate = new RateCounter();

        public int PublishRatePerMinute => _publishRate.RatePerMinute;

        public CountingAppDiagnosticEventPublisher(IAppDiagnosticEventPublisher inner)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public void Publish(string clef, InputAppliedProperty[] appliedProperties)
        {
            _inner.Publish(clef, appliedProperties);
            // This is measured only after the inner call returns, so a publish that throws is not
            // counted.
            _publishRate.Measure();
        }
    }
}
