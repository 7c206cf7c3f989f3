/*
 * Publishes metrics for the cluster HTTP proxy from YARP forwarder telemetry. The one shared
 * instance, YarpMetricsConsumer, receives pairs of previous and current snapshots. Started and
 * failed request totals are added as increments, while active requests are recorded as a
 * point-in-time gauge value.
 */
using System.ComponentModel;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Yarp.Telemetry.Consumption;

namespace Seq.Cluster.Diagnostics;

[MetricsScope("Seq.Cluster.Proxy", "Metrics produced by Seq's internal cluster HTTP proxy.")]
class ClusterProxyMetrics : IMetricsConsumer<ForwarderMetrics>
{
    static readonly ScopeMeter _meter = new(typeof(ClusterProxyMetrics));

    [MetricInstrument("seq.cluster.proxy.started_requests", Unit = "{request}")]
    [Description("The number of requests started through the proxy.")]
    public static Int64Counter RequestsStarted { get; } = _meter.CreateInt64Counter(nameof(RequestsStarted));

    [MetricInstrument("seq.cluster.proxy.failed_requests", Unit = "{request}")]
    [Description("The number of proxied requests that have failed.")]
    public static Int64Counter RequestsFailed { get; } = _meter.CreateInt64Counter(nameof(RequestsFailed));

    [MetricInstrument("seq.cluster.proxy.active_requests", Unit = "{request}")]
    [Description("The number of requests currently being processed.")]
    public static Int64Gauge ActiveRequests { get; } = _meter.CreateInt64Gauge(nameof(ActiveRequests));

    public static ClusterProxyMetrics YarpMetricsConsumer { get; } = new();

    /// <summary>
    /// The constructor is private so that the static YarpMetricsConsumer is the only instance.
    /// </summary>
    ClusterProxyMetrics()
    { }

    public void OnMetrics(ForwarderMetrics previous, ForwarderMetrics current)
    {
        // Snapshots hold running totals, so the difference is added; Math.Max turns a backwards
        // step such as 40 then 35 into 0 rather than -5.
        RequestsStarted.Add(Math.Max(0, current.RequestsStarted - previous.RequestsStarted));
        RequestsFailed.Add(Math.Max(0, current.RequestsFailed - previous.RequestsFailed));
        ActiveRequests.Measure(current.CurrentRequests);
    }
}
