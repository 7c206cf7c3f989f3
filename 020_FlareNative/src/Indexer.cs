using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Supports indexing content in a collection for search.
/// </summary>
public sealed class Indexer : IDisposable
{
    private readonly IndexerHandle _handle;
    private bool _isComplete;

    internal Indexer(IndexerHandle handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Records <paramref name="currentHits"/>, one per index, for the current key and value, then
    /// moves to the next one.
    /// </summary>
    public unsafe ReadResult TryIndexNext(Span<bool> currentHits, byte[] buffer)
    {
        EnsureOpen();
        fixed (bool* hitsPtr = currentHits)
        fixed (byte* bufferPtr = Fixable.Array(buffer))
        {
            var result = Bindings.IndexNext(_handle, (nint)hitsPtr, (nuint)currentHits.Length, out var key, (nint)bufferPtr, (nuint)buffer.Length, out var actualLength,
                Result.NonSuccessResultHandling.ForEnumerator());
            return ReadResult.From(result, key, buffer, actualLength);
        }
    }

    /// <summary>
    /// Commits the index operation.
    /// </summary>
    public void Commit()
    {
        EnsureOpen();
        // The flag is set before the native call, so Dispose skips Abort even if IndexCommit
        // throws.
        _isComplete = true;
        Bindings.IndexCommit(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    /// <summary>
    /// Aborts the index operation.
    /// </summary>
    public void Abort()
    {
        EnsureOpen();
        _isComplete = true;
        Bindings.IndexAbort(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Dispose()
    {
        // Disposing without Commit or Abort aborts the index operation.
        if (!_isComplete)
        {
            Abort();
        }

        _handle.Close();
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed)
        {
            throw new ObjectDisposedException("Indexer", "The indexer has been disposed.");
        }
    }
}
