using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Supports write operations.
/// </summary>
public sealed class Writer : IDisposable
{
    private readonly WriterHandle _handle;
    private bool _isComplete;

    internal Writer(WriterHandle handle)
    {
        // A null handle is rejected here, so every later EnsureOpen can dereference it.
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="key"/> when the write is committed.
    /// </summary>
    public unsafe void Put(Key key, byte[] value)
    {
        EnsureOpen();
        fixed (byte* valuePtr = Fixable.Array(value))
        {
            Bindings.WritePut(_handle, key, (nint)valuePtr, (nuint)value.Length, Result.NonSuccessResultHandling.Throw());
        }
    }

    /// <summary>
    /// Commits the changes to the physical store.
    /// </summary>
    public void Commit()
    {
        EnsureOpen();
        // The flag is set before the native call, so Dispose skips Abort even if WriteCommit
        // throws.
        _isComplete = true;
        Bindings.WriteCommit(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    /// <summary>
    /// Aborts the changes to the physical store.
    /// </summary>
    public void Abort()
    {
        EnsureOpen();
        _isComplete = true;
        Bindings.WriteAbort(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Dispose()
    {
        if (!_isComplete)
        {
            // Disposing an uncommitted writer aborts its changes to the physical store.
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
