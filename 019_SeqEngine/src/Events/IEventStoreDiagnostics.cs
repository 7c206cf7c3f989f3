/*
 * Diagnostic queries against the event store. They cover the stored time range, per-tick storage
 * consumption, index and column statistics, store metrics, the tick interval, total storage bytes
 * and the metrics sample count. Every call takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using Seq.Engine.Indexes;
using Seq.Engine.Time;

namespace Seq.Engine.Events;

/// <summary>
/// Provides access to diagnostic information in the event store.
/// </summary>
public interface IEventStoreDiagnostics
{
    DateTimeRangeBounds QueryStorageRange(CancellationToken cancel);

    IEnumerable<TickStorageConsumption> QueryStorageConsumption(DateTimeRangeBounds bounds, CancellationToken cancel);

    IEnumerable<IndexStatistics> QueryAllIndexStatistics(CancellationToken cancel);

    EventStoreMetrics QueryMetrics(CancellationToken cancel);

    System.TimeSpan QueryTickInterval(CancellationToken cancel);

    long QueryStorageBytes(CancellationToken cancel);

    IEnumerable<ColumnStatistics> QueryColumnStatistics(CancellationToken cancel);

    long QueryMetricsSampleCount(CancellationToken cancel);
}
