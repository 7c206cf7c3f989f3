using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// A forward-only iterator over the rows of a result set.
/// </summary>
/// <remarks>
/// <para>
/// Cursors participate in resource management deterministically through the
/// <see cref="IDisposable" /> interface. Callers are required to either access the
/// <see cref="CursorResult"/> of the cursor before it is disposed or copy the content of
/// the <see cref="CursorResult"/> before it is disposed. Failure to do so will result in
/// undefined behavior as the memory referenced via the result may be freed, changed or reused
/// by Flare.
/// </para>
/// </remarks>
/// <seealso cref="Reader.Read(Query)"/>
/// <seealso cref="Reader.Read(Range)"/>
public sealed class Cursor : IDisposable
{
    private readonly CursorHandle _handle;

    internal Cursor(CursorHandle handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Moves to the next row, read into <paramref name="buffer"/>.
    /// </summary>
    public unsafe CursorResult TryMoveNext(byte[] buffer)
    {
        EnsureOpen();
        fixed (byte* bufferPtr = Fixable.Array(buffer))
        {
            var result = Bindings.QueryNext(_handle, out var key, (nint)bufferPtr, (nuint)buffer.Length, out var actualLength,
                Result.NonSuccessResultHandling.ForEnumerator());
            if (result.IsDone())
                return CursorResult.Done();
            if (result.IsOperationCanceled())
                return CursorResult.OperationCanceled();
            if (result.IsBufferTooSmall())
                return CursorResult.BufferTooSmall((int)actualLength);
            result.EnsureSuccess();
            return CursorResult.Data(key, buffer.AsSpan(0, (int)actualLength));
        }
    }

    /// <remarks>
    /// <para>
    /// After closing the cursor may be reused in the future for another query
    /// after calling <see cref="Reader.Read(Query)"/> or <see cref="Reader.Read(Range)"/>.
    /// </para>
    /// <para>
    /// Cursors are automatically closed by Flare when they are disposed.  Therefore
    /// not all callers need call <see cref="Close"/> explicitly particularly when
    /// they are reading to the end of the result set.
    /// </para>
    /// </remarks>
    public QueryStatistics Close()
    {
        // Throws ObjectDisposedException once the handle reports closed, including after Dispose.
        EnsureOpen();

        _handle.Close();

        // Statistics are read only after the handle is closed. A LastReadKey of Key.Empty is
        // reported as null.
        var statistics = _handle.Statistics;
        return new(statistics.LastReadKey != Key.Empty
                ? statistics.LastReadKey
                : null,
            statistics.HitCount,
            statistics.MissCount);
    }

    /// <summary>
    /// Dispose does not call Close, so no statistics are returned on this path.
    /// </summary>
    public void Dispose()
    {
        _handle.Dispose();
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed)
        {
            throw new ObjectDisposedException("Cursor", "The cursor has been disposed.");
        }
    }
}
