// Stand-in for the YARP telemetry consumption package (not served here): while the host runs, the
// counters that the YARP forwarder publishes on its event source are read once a second and handed
// to every registered IMetricsConsumer<ForwarderMetrics>.
using System.Diagnostics.Tracing;
using Microsoft.Extensions.Hosting;
using Yarp.Telemetry.Consumption;

namespace Microsoft.Extensions.DependencyInjection;

public static class TelemetryListenerServiceCollectionExtensions
{
    public static IServiceCollection AddTelemetryListeners(this IServiceCollection services)
    {
        services.AddHostedService<ForwarderMetricsListener>();
        return services;
    }

    sealed class ForwarderMetricsListener(IEnumerable<IMetricsConsumer<ForwarderMetrics>> consumers) : IHostedService
    {
        readonly IMetricsConsumer<ForwarderMetrics>[] _consumers = consumers.ToArray();
        CounterListener? _listener;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (_consumers.Length != 0)
                _listener = new CounterListener(_consumers);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _listener?.Dispose();
            _listener = null;
            return Task.CompletedTask;
        }
    }

    sealed class CounterListener : EventListener
    {
        const string ForwarderEventSourceName = "Yarp.ReverseProxy";

        readonly object _sync = new();
        readonly IMetricsConsumer<ForwarderMetrics>[] _consumers;
        ForwarderMetrics _previous = new();

        public CounterListener(IMetricsConsumer<ForwarderMetrics>[] consumers)
        {
            _consumers = consumers;
        }

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if (eventSource.Name == ForwarderEventSourceName)
                EnableEvents(eventSource, EventLevel.LogAlways, EventKeywords.None,
                    new Dictionary<string, string?> { ["EventCounterIntervalSec"] = "1" });
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // The consumers are null while the base constructor is still running.
            if (_consumers == null ||
                eventData.EventName != "EventCounters" ||
                eventData.Payload is not { Count: > 0 } ||
                eventData.Payload[0] is not IDictionary<string, object?> counter ||
                !counter.TryGetValue("Name", out var name) ||
                !counter.TryGetValue("Mean", out var mean) || mean is not double value)
                return;

            lock (_sync)
            {
                // In this stub each counter event makes a new snapshot that takes that one
                // counter's mean and copies the other two from the last snapshot, so consumers are
                // called once per counter; YARP instead gathers the forwarder counters of an
                // interval into one ForwarderMetrics before calling them.
                var current = name switch
                {
                    "requests-started" => new ForwarderMetrics { RequestsStarted = (long)value, RequestsFailed = _previous.RequestsFailed, CurrentRequests = _previous.CurrentRequests },
                    "requests-failed" => new ForwarderMetrics { RequestsStarted = _previous.RequestsStarted, RequestsFailed = (long)value, CurrentRequests = _previous.CurrentRequests },
                    "current-requests" => new ForwarderMetrics { RequestsStarted = _previous.RequestsStarted, RequestsFailed = _previous.RequestsFailed, CurrentRequests = (long)value },
                    _ => null
                };

                if (current == null)
                    return;

                foreach (var consumer in _consumers)
                    consumer.OnMetrics(_previous, current);

                _previous = current;
            }
        }
    }
}
