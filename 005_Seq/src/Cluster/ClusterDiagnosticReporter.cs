/*
 * Writes the cluster's state into a diagnostic report as two sections: a "Cluster" table with one
 * row per node, then a data section with send and receive rates. Each section is opened in a using
 * block, so the table is disposed before the metrics section begins.
 */
using Seq.Cluster.Diagnostics;
using Seq.Diagnostics.Reports;

namespace Seq.Cluster;

internal class ClusterDiagnosticReporter : IDiagnosticReporter
{
    private readonly ISeqNode _clusterNode;
    private readonly ClusterNodeMetricsCounters _clusterMetrics;

    public ClusterDiagnosticReporter(ISeqNode clusterNode, ClusterNodeMetricsCounters clusterMetrics)
    {
        _clusterNode = clusterNode;
        _clusterMetrics = clusterMetrics;
    }

    public void Report(DiagnosticReport report)
    {
        using (DiagnosticTableSection table = report.BeginTableSection("Cluster"))
        {
            // Header names must keep the same order and count as the values written for each node
            // below.
            table.WriteRow(["Id", "Type", "IsUpToDate", "MillisecondsDataAge", "MillisecondsSinceActiveSync", "TotalActiveOps", "RemainingActiveOps", "StatusDescription"]);
                
            // Each node returned here adds one row, in the order the enumeration yields them; with
            // no nodes, only the header row is written.
            foreach (SeqNodeInfo nodeInfo in _clusterNode.GetNodeInfo())
            {
                // When a node has no data age or active sync, the null-conditional access writes a
                // null cell instead of throwing.
                table.WriteRow([
                    nodeInfo.StorageNodeInfo.Id,
                    nodeInfo.StorageNodeInfo.Type,
                    nodeInfo.StorageNodeInfo.IsUpToDate,
                    nodeInfo.StorageNodeInfo.DataAge?.TotalMilliseconds,
                    nodeInfo.StorageNodeInfo.TimeSinceActiveSyncStarted?.TotalMilliseconds,
                    nodeInfo.StorageNodeInfo.TotalActiveOps,
                    nodeInfo.StorageNodeInfo.RemainingActiveOps,
                    nodeInfo.StateDescription
                ]);
            }
        }

        using (DiagnosticDataSection data = report.BeginDataSection("Cluster Node Metrics"))
        {
            // These rates are read once, when the report is generated.
            data.WriteData("Bytes Sent (Last Minute)", _clusterMetrics.BytesSent.RatePerMinute);
            data.WriteData("Bytes Received (Last Minute)", _clusterMetrics.BytesReceived.RatePerMinute);
        }
    }
}
