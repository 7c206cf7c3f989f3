/*
 * Turns cumulative sent and received byte totals from storage metrics into per-sample deltas
 * recorded on two RateCounters. The first sample only sets a baseline.
 */
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using System.Collections.Generic;

namespace Seq.Cluster;

class ClusterNodeMetricsCounters
{
    readonly object _sync = new();
    ulong? _lastBytesSent;
    ulong _lastBytesReceived;
    
    public void Update(IReadOnlyDictionary<string, EventStoreMetrics.Metric> nativeStorageMetrics)
    {
        // Both keys must be present; the dictionary indexer throws if either is missing.
        var bytesSentTotal     = nativeStorageMetrics["NODE_MESSAGE_BYTES_SENT"].Value;
        var bytesReceivedTotal = nativeStorageMetrics["NODE_MESSAGE_BYTES_RECEIVED"].Value;

        ulong bytesSent;
        ulong bytesReceived;
        
        lock (_sync)
        {
            // A total lower than the last one would underflow the unsigned subtraction, so the
            // sample becomes a new baseline instead; e.g. last 5000, now 1200, nothing is
            // measured.
            if (!_lastBytesSent.HasValue || _lastBytesSent.Value > bytesSentTotal || _lastBytesReceived > bytesReceivedTotal)
            {
                _lastBytesSent     = bytesSentTotal;
                _lastBytesReceived = bytesReceivedTotal;
                return;
            }
            
            // Example: sent total 1500 after 1000 measures 500 bytes. The deltas are captured here
            // so Measure can run outside the lock.
            bytesSent          = bytesSentTotal - _lastBytesSent.Value;
            bytesReceived      = bytesReceivedTotal - _lastBytesReceived;
            _lastBytesSent     = bytesSentTotal;
            _lastBytesReceived = bytesReceivedTotal;
        }
        
        BytesSent.Measure((long) bytesSent);
        BytesReceived.Measure((long) bytesReceived);
    }

    public RateCounter BytesSent { get; } = new();
    public RateCounter BytesReceived { get; } = new();
}
