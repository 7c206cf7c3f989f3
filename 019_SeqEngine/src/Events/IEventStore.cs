/*
 * Defines the event store contract: batched adds, queries returning column rows, statement
 * execution and predicate preparation, plus a string query overload.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seq.Engine.Flat;

namespace Seq.Engine.Events;

public interface IEventStore
{
    void Add((FlatEvent, StorageSchema)[] batch);
    Task AddAsync((FlatEvent, StorageSchema)[] batch);
    IEnumerable<QueryRow> Query(Span<byte> query, object?[]? sharedColumnBuffer = null, CancellationToken cancel = default);
    void Execute(string query, CancellationToken cancel = default);
    Flare.PreparedPredicate PreparePredicate(string predicate);

    /// <summary>
    /// Encodes the query as UTF-8 into a pooled buffer and calls the span overload.
    /// </summary>
    public IEnumerable<QueryRow> Query(string query, object?[]? sharedColumnBuffer = null, CancellationToken cancel = default)
    {
        var byteCount = Encoding.UTF8.GetByteCount(query);
        var buffer = ArrayPool<byte>.Shared.Rent(byteCount);
        Encoding.UTF8.GetBytes(query, 0, query.Length, buffer, 0);
        // Rented arrays can be longer than requested, so the span is cut to the exact byte count;
        // for example, "abc" passes 3 bytes even if the array has 16.
        var rows = Query(buffer.AsSpan(..byteCount), sharedColumnBuffer, cancel);
        ArrayPool<byte>.Shared.Return(buffer);
        return rows;
    }
}
