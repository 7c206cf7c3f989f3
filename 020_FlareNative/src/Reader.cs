/*
 * Wraps the native read handle returned by Store.BeginRead and yields one key and value per
 * TryReadNext call, copied into the caller's buffer. Disposing closes the handle, after which any
 * further read throws ObjectDisposedException.
 */
using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Supports read operations.
/// </summary>
public sealed class Reader : IDisposable
{
    private readonly ReaderHandle _handle;

    internal Reader(ReaderHandle handle)
    {
        _handle = handle;
    }

    /// <summary>
    /// Reads the next key and value into <paramref name="buffer"/>.
    /// </summary>
    public unsafe ReadResult TryReadNext(byte[] buffer)
    {
        EnsureOpen();
        // Fixable.Array swaps an empty buffer for a one-element array so the pinned pointer is
        // never null, while the length passed stays buffer.Length, which is zero.
        fixed (byte* bufferPtr = Fixable.Array(buffer))
        {
            var result = Bindings.ReadNext(_handle, out var key, (nint)bufferPtr, (nuint)buffer.Length, out var actualLength,
                Result.NonSuccessResultHandling.ForEnumerator());
            // The native result, key and reported length are turned into the returned value
            // together with the same buffer.
            return ReadResult.From(result, key, buffer, actualLength);
        }
    }

    public void Dispose()
    {
        _handle.Close();
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed)
        {
            throw new ObjectDisposedException("Reader", "The reader has been disposed.");
        }
    }
}
