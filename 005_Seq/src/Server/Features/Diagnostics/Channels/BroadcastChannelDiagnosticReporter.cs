/*
 * Adds a Broadcast Channel section to diagnostic reports with the channel's state, queue counts
 * and subscription count.
 */
using System.Collections.Generic;
using Seq.Engine.Broadcast;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics.Channels;

public class BroadcastChannelDiagnosticReporter : IDiagnosticReporter
{
    readonly BroadcastChannel _channel;

    public BroadcastChannelDiagnosticReporter(BroadcastChannel channel)
    {
        _channel = channel;
    }

    public void Report(DiagnosticReport report)
    {
        // Metrics are read once before the section opens, so all four values come from the same
        // snapshot.
        var metrics = _channel.GetMetrics();
        using (var section = report.BeginDataSection("Broadcast Channel (App/WebSocket Outputs)"))
        {
            section.WriteData("Status", metrics.State);
            section.WriteData("Broadcast Queue Count", metrics.BroadcastQueueCount);
            section.WriteData("Subscription Queues Aggregate Count", metrics.SubscriptionQueuesAggregateCount);
            section.WriteData("Subscription Count", metrics.SubscriptionCount); 
        }
    }
}
