using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Seq.Engine.Broadcast;
using Seq.Engine.Flat;
using Seq.Engine.Storage;

namespace Seq.Engine.Events;

/// <summary>
/// The event store on the native storage engine. Events are written first and broadcast to live
/// subscribers afterwards, so a subscriber never sees an event that a read could miss.
/// </summary>
sealed class EventStore : IEventStore
{
    readonly StorageEngine _storageEngine;
    readonly BroadcastChannel _broadcast;
    readonly SemaphoreSlim? _readers;
    long _lastArrived;

    public EventStore(StorageEngine storageEngine, BroadcastChannel broadcast, uint? concurrentReaderLimit = null)
    {
        _storageEngine = storageEngine ?? throw new ArgumentNullException(nameof(storageEngine));
        _broadcast = broadcast ?? throw new ArgumentNullException(nameof(broadcast));
        _readers = concurrentReaderLimit is { } limit ? new SemaphoreSlim((int)limit, (int)limit) : null;
    }

    /// <summary>
    /// Arrival order now comes with each event's key; the value is kept only for callers that
    /// still seed it.
    /// </summary>
    [Obsolete("Arrival order is carried by each event's key.")]
    public void SetLastArrived(long lastArrived) => Interlocked.Exchange(ref _lastArrived, lastArrived);

    public void Add((FlatEvent, StorageSchema)[] batch)
    {
        _storageEngine.Add(batch);
        _broadcast.Send(batch);
    }

    public async Task AddAsync((FlatEvent, StorageSchema)[] batch)
    {
        await _storageEngine.AddAsync(batch);
        _broadcast.Send(batch);
    }

    public IEnumerable<QueryRow> Query(Span<byte> query, object?[]? sharedColumnBuffer = null, CancellationToken cancel = default)
    {
        var rows = _storageEngine.Query(query, sharedColumnBuffer!, cancel);
        return _readers == null ? rows : Limited(rows, _readers, cancel);
    }

    /// <summary>
    /// A reader holds its place from the first row it asks for until it finishes or is disposed.
    /// </summary>
    static IEnumerable<QueryRow> Limited(IEnumerable<QueryRow> rows, SemaphoreSlim readers, CancellationToken cancel)
    {
        readers.Wait(cancel);
        try
        {
            foreach (var row in rows)
                yield return row;
        }
        finally
        {
            readers.Release();
        }
    }

    public void Execute(string query, CancellationToken cancel = default)
    {
        foreach (var _ in _storageEngine.Query(query, null, cancel))
        {
        }
    }

    public Flare.PreparedPredicate PreparePredicate(string predicate) => _storageEngine.PreparePredicate(predicate);
}
