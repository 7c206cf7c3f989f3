using Flare.Native.Ffi;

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
    /// Disposal only closes the native reader handle. The reader must not be used afterwards.
    /// </summary>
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
