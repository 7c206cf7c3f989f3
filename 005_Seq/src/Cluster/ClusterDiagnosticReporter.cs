using System.IO;
using Seq.Server.Features.Diagnostics.Reporting;
using Serilog.Formatting.Compact;
using Serilog.Formatting.Json;

namespace Seq.Cluster;

internal class ClusterDiagnosticReporter : IDiagnosticReporter
{
    private readonly IClusterNode _clusterNode;
    private readonly ClusterNodeMetricsCounters _clusterMetrics;

    public ClusterDiagnosticReporter(IClusterNode clusterNode, ClusterNodeMetricsCounters clusterMetrics)
    {
        _clusterNode = clusterNode;
        _clusterMetrics = clusterMetrics;
    }

    public void Report(DiagnosticReport report)
    {
        using (DiagnosticTableSection table = report.BeginTableSection("Cluster"))
        {
            // Header names must keep the same order and count as the values written for each node
            // below. The Role column is filled from the node's State.
            table.WriteRow(["Id", "Name", "Role", "Generation", "IsUpToDate", "MillisecondsSinceLastSync", "MillisecondsSinceActiveSync", "TotalActiveOps", "RemainingActiveOps", "StatusDescription"]);
                
            foreach (SeqNodeInfo nodeInfo in _clusterNode.GetClusterNodes())
            {
                // Sync times stay null, not zero, when a node has no value for them.
                table.WriteRow([
                    nodeInfo.StorageNodeInfo.Id,
                    nodeInfo.StorageNodeInfo.Name,
                    nodeInfo.StorageNodeInfo.State,
                    nodeInfo.StorageNodeInfo.Generation,
                    nodeInfo.StorageNodeInfo.IsUpToDate,
                    nodeInfo.StorageNodeInfo.TimeSinceLastSync?.TotalMilliseconds,
                    nodeInfo.StorageNodeInfo.TimeSinceActiveSync?.TotalMilliseconds,
                    nodeInfo.StorageNodeInfo.TotalActiveOps,
                    nodeInfo.StorageNodeInfo.RemainingActiveOps,
                    nodeInfo.StateDescription
                ]);
            }
        }

        using (TextWriter text = report.BeginTextSection("Cluster Node Log"))
        {
            // A null type tag name keeps "$type" properties out of structured property values.
            JsonValueFormatter valueFormatter = new(null);
            // FormatEvent ends each event with a newline, so the section holds one JSON object per
            // line.
            foreach (Serilog.Events.LogEvent logEvent in _clusterNode.LogReader().Read())
                CompactJsonFormatter.FormatEvent(logEvent, text, valueFormatter);
        }

        using (DiagnosticDataSection data = report.BeginDataSection("Cluster Node Metrics"))
        {
            data.WriteData("Bytes Sent (Last Minute)", _clusterMetrics.BytesSent.LongRatePerMinute);
            data.WriteData("Bytes Received (Last Minute)", _clusterMetrics.BytesReceived.LongRatePerMinute);
        }
    }
}
