using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Supports writing new content to a collection.
/// </summary>
public sealed class DocumentCollectionWriter : IDisposable
{
    private readonly DocumentCollectionWriterHandle _handle;
    private bool _isComplete;

    internal DocumentCollectionWriter(DocumentCollectionWriterHandle handle)
    {
        // A null handle is rejected here, so every later EnsureOpen can dereference it.
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    /// <summary>
    /// Sets a document collection entry by key.
    /// </summary>
    public unsafe void Set(Key key, byte[] value)
    {
        EnsureOpen();
        fixed (byte* valuePtr = Fixable.Array(value))
        {
            Bindings.DocumentCollectionSet(_handle, key, (nint)valuePtr, (nuint)value.Length, Result.NonSuccessResultHandling.Throw());
        }
    }

    /// <summary>
    /// Deletes a document collection entry by key.
    /// </summary>
    public void Delete(Key key)
    {
        EnsureOpen();
        // Each delete is part of this writer's changes, which Commit applies and Abort discards.
        Bindings.DocumentCollectionDelete(_handle, key, Result.NonSuccessResultHandling.Throw());
    }

    /// <summary>
    /// Commits the changes to the collection.
    /// </summary>
    public void Commit()
    {
        EnsureOpen();
        // The flag is set before the native call, so Dispose skips Abort even if the commit
        // throws.
        _isComplete = true;
        Bindings.DocumentCollectionCommit(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    /// <summary>
    /// Aborts the changes to the collection.
    /// </summary>
    public void Abort()
    {
        EnsureOpen();
        _isComplete = true;
        Bindings.DocumentCollectionWriteAbort(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Dispose()
    {
        // Disposing an uncommitted writer aborts its changes.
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
            throw new ObjectDisposedException("Writer", "The writer has been disposed.");
        }
    }
}
