/*
 * Converts the storage engine's cumulative network byte totals into per-call increments for two
 * rate counters. The previous totals are guarded by a lock so concurrent calls each see a
 * consistent baseline. The first call, and any drop in a total, only records a new baseline and
 * measures nothing.
 */
using Seq.Engine.Diagnostics.Counters;
using Seq.Engine.Events;
using System.Collections.Generic;

namespace Seq.Cluster.Diagnostics;

// This type just makes node metric counters available to logs.
sealed class ClusterNodeMetricsCounters
{
    readonly object _sync = new();

    public RateCounter BytesSent { get; } = new();

    public RateCounter BytesReceived { get; } = new();

    /// <summary>
    /// Null until the first call, so it alone shows whether a baseline exists, since the received
    /// total starts at zero.
    /// </summary>
    ulong? _lastBytesSent;
    ulong _lastBytesReceived;

    public void Update(IReadOnlyDictionary<string, EventStoreMetrics.Metric> nativeStorageMetrics)
    {
        var sent = nativeStorageMetrics["NET_BYTES_SENT"].Value;
        var received = nativeStorageMetrics["NET_BYTES_RECEIVED"].Value;

        ulong sentNowDelta;
        ulong receivedNowDelta;
        lock (_sync)
        {
            // Counters have reset to zero.
            if (_lastBytesSent > sent || _lastBytesReceived > received)
            {
                _lastBytesSent = sent;
                _lastBytesReceived = received;
                return;
            }

            // We don't yet have a last value.
            if (_lastBytesSent == null)
            {
                _lastBytesSent = sent;
                _lastBytesReceived = received;
                return;
            }

            // For example, sent totals of 1500 and then 1800 measure 300, and the reset check
            // above keeps this unsigned subtraction from wrapping.
            sentNowDelta = sent - _lastBytesSent.Value;
            receivedNowDelta = received - _lastBytesReceived;
            _lastBytesSent = sent;
            _lastBytesReceived = received;
        }

        BytesSent.Measure((long)sentNowDelta);
        BytesReceived.Measure((long)receivedNowDelta);
    }
}
