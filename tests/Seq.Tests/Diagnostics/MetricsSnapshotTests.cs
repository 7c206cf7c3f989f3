/*
 * Builds snapshots from the internal server metrics and renders them as compact JSON, to check
 * that a counter is reported as its change since the previous snapshot. The first BuildSnapshot
 * sets the baseline. Adding 3 then yields opened_connections of 3 together with the metric's kind
 * and unit, and a third snapshot with no change omits the counter.
 */
using Seq.Diagnostics.Metrics;
using Seq.Engine.Diagnostics.Metrics.Internal;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace Seq.Tests.Diagnostics;

public class MetricsSnapshotTests
{
    static string Render(IEnumerable<LogEvent> events)
    {
        var output = new StringWriter();
        foreach (var evt in events)
            new CompactJsonFormatter().Format(evt, output);
        return output.ToString();
    }

    [Fact]
    public void EachSnapshotLogsTheChangeInACounterSinceTheLastOne()
    {
        var builder = new MetricsLoggerSnapshotBuilder([new InternalMetricsSource(typeof(ServerMetrics))]);
        builder.BuildSnapshot();

        ServerMetrics.WebSocketsOpened.Add(3);
        var changed = Render(builder.BuildSnapshot());
        Assert.Contains("\"opened_connections\":3", changed);
        Assert.Contains("\"seq.websocket.opened_connections\":{\"kind\":\"Sum\",\"unit\":\"{connection}\"}", changed);

        Assert.DoesNotContain("opened_connections", Render(builder.BuildSnapshot()));
    }
}
