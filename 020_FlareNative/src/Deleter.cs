using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Supports deleting content from a collection.
/// </summary>
public sealed class Deleter : IDisposable
{
    private readonly DeleterHandle _handle;
    private bool _isComplete;

    internal Deleter(DeleterHandle handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Moves to the next key and value in the range, first deleting the current one when
    /// <paramref name="deleteCurrent"/> is set.
    /// </summary>
    public unsafe ReadResult TryMoveNext(bool deleteCurrent, byte[] buffer)
    {
        EnsureOpen();
        fixed (byte* bufferPtr = Fixable.Array(buffer))
        {
            var result = Bindings.DeleteNext(_handle, deleteCurrent, out var key, (nint)bufferPtr, (nuint)buffer.Length, out var actualLength,
                Result.NonSuccessResultHandling.ForEnumerator());
            return ReadResult.From(result, key, buffer, actualLength);
        }
    }

    /// <summary>
    /// Completes the delete operation.
    /// </summary>
    public void Complete()
    {
        EnsureOpen();
        // The flag is set before the native call, so Dispose won't attempt Abandon again even if
        // DeleteComplete throws.
        _isComplete = true;
        Bindings.DeleteComplete(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    /// <summary>
    /// Abandons the delete operation.
    /// </summary>
    public void Abandon()
    {
        EnsureOpen();
        _isComplete = true;
        Bindings.DeleteAbandon(_handle, Result.NonSuccessResultHandling.Throw());
        _handle.Close();
    }

    public void Dispose()
    {
        // Disposing without Complete or Abandon abandons the delete, so an unfinished deleter
        // never completes on its own.
        if (!_isComplete)
        {
            Abandon();
        }

        _handle.Close();
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed)
        {
            throw new ObjectDisposedException("Deleter", "The deleter has been disposed.");
        }
    }
}
