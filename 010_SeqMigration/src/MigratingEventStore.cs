/*
 * Wraps an event store so that data before a low-water mark stays hidden while older extents are
 * still being migrated. Get, Delete, Drain and Project raise the start of their range to the mark
 * before passing it on. Add rejects any batch that holds an earlier event. UpdateIndexes is passed
 * through unchanged. Raw-storage and diagnostic members forward when the inner store implements
 * those interfaces, and fall back to empty or default values otherwise.
 */
extern alias flare;
using Flare;
// The engine holds the class Flare.Diagnostics, so the namespace of that name is reached through
// the event store's own assembly.
using flare::Flare.Diagnostics.Reporting;
using Flare.Events;
using Flare.Indexes;
using Flare.Storage;
using Flare.Time;

namespace Seq.Migration;

public class MigratingEventStore : IEventStore, IRawStorage, IDiagnosticReporter
{
    readonly IEventStore _inner;
    readonly DateTime _lowWaterMark;

    public MigratingEventStore(IEventStore inner, DateTime lowWaterMark)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _lowWaterMark = lowWaterMark;
    }

    /// <summary>
    /// Passed by ref so the adjusted bounds reach the inner call. A start at or after the mark is
    /// kept. Otherwise the start becomes the mark, or the range's own end when that end is earlier
    /// than the mark, which leaves the range empty. Example: bounds from mark−10d to mark+1d become
    /// mark to mark+1d, while bounds ending at mark−2d start and end at mark−2d.
    /// </summary>
    void SetLowerBound(ref EventStoreRange range)
    {
        if (range.Bounds.Start >= _lowWaterMark)
            return;

        range.Bounds = range.Bounds.WithStart(range.Bounds.End < _lowWaterMark ? range.Bounds.End : _lowWaterMark);
    }

    /// <summary>
    /// Same clamping as for EventStoreRange, applied to a projection's bounds.
    /// </summary>
    void SetLowerBound(ref Projection projection)
    {
        if (projection.Bounds.Start >= _lowWaterMark)
            return;

        projection.Bounds = projection.Bounds.WithStart(projection.Bounds.End < _lowWaterMark ? projection.Bounds.End : _lowWaterMark);
    }

    public void Add(StorageEventCreationData[] eventsCreationData)
    {
        if (eventsCreationData == null)
            throw new ArgumentNullException(nameof(eventsCreationData));

        // The whole batch is checked before anything is stored, so one early event rejects every
        // event in the call.
        foreach (var d in eventsCreationData)
        {
            if (d.UtcTimestamp < _lowWaterMark)
                throw new FlareUserException(
                    $"Event store data before {_lowWaterMark:o} is currently being migrated " +
                    "from a legacy format; events with earlier timestamps cannot be accepted until migration " +
                    "completes and the Seq server process is restarted.");
        }

        _inner.Add(eventsCreationData);
    }

    public IEnumerable<StructuredEvent> Get(EventStoreRange range, CancellationToken cancel, RetrievalStatistics? statistics = null)
    {
        SetLowerBound(ref range);
        return _inner.Get(range, cancel, statistics);
    }
    
    public void Delete(EventStoreRange range, CancellationToken cancel)
    {
        SetLowerBound(ref range);
        _inner.Delete(range, cancel);
    }

    public IncrementalDeletionResult Drain(EventStoreRange range, CancellationToken cancel)
    {
        SetLowerBound(ref range);
        return _inner.Drain(range, cancel);
    }

    /// <summary>
    /// Index updates are not limited by the mark.
    /// </summary>
    public bool UpdateIndexes(IEnumerable<IndexDefinition> indexes, CancellationToken cancel)
    {
        return _inner.UpdateIndexes(indexes, cancel);
    }

    public IEnumerable<QueryRow> Project(Projection projection, object[] sharedColumnBuffer, CancellationToken cancel, RetrievalStatistics? statistics = null)
    {
        SetLowerBound(ref projection);
        return _inner.Project(projection, sharedColumnBuffer, cancel, statistics);
    }

    /// <summary>
    /// Without IRawStorage underneath, metrics come back empty rather than throwing.
    /// </summary>
    public EventStoreMetrics GetMetrics() => (_inner as IRawStorage)?.GetMetrics() ?? new EventStoreMetrics();

    public IReadOnlyDictionary<string, ulong> GetNativeStorageMetrics() => (_inner as IRawStorage)?.GetNativeStorageMetrics() ?? new Dictionary<string, ulong>();

    /// <summary>
    /// Unlike the other raw-storage members, this one has no fallback and throws when the inner
    /// store lacks IRawStorage.
    /// </summary>
    public string DataFilePath => (_inner as IRawStorage)?.DataFilePath ?? throw new NotSupportedException("Underlying store does not present raw storage information.");

    public IEnumerable<TickStorageConsumption> QueryStorageConsumption(DateTimeRangeBounds bounds, IEnumerable<IndexDefinition> indexDefinitions, CancellationToken cancel) => (_inner as IRawStorage)?.QueryStorageConsumption(bounds, indexDefinitions, cancel) ?? Array.Empty<TickStorageConsumption>();

    public DateTimeRangeBounds QueryStorageRange() => (_inner as IRawStorage)?.QueryStorageRange() ?? default;

    public void Report(DiagnosticReport report) => (_inner as IDiagnosticReporter)?.Report(report);

    /// <summary>
    /// Defaults to 1 when the inner store reports no diagnostics.
    /// </summary>
    public int Order => (_inner as IDiagnosticReporter)?.Order ?? 1;
}
