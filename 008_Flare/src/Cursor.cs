/*
 * Wraps a native query cursor handle and pulls rows one at a time: TryMoveNext asks the native
 * side for the next row and turns the status into a CursorResult that is done, canceled, or
 * carries a span over the row bytes.
 */
using Flare.Ffi;
using Flare.Ffi.Result;

namespace Flare;

public sealed class Cursor : IDisposable {
    public void Close()
    {
        EnsureOpen();
        _handle.Close();
    }

    public void Dispose()
    {
        _handle.Dispose();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public unsafe CursorResult TryMoveNext()
    {
        EnsureOpen();

        var result = Bindings.QueryNext(_handle, out var rowAddress, out var rowLength, NonSuccessResultHandling.ForEnumerator());
        // Done and canceled statuses are checked before EnsureSuccess, so they come back as
        // CursorResult values; any other status reaches EnsureSuccess.
        if (result.IsDone()) { return CursorResult.Done(); }
        if (result.IsOperationCanceled()) { return CursorResult.OperationCanceled(); }

        result.EnsureSuccess();
        return CursorResult.Data(new System.Span<byte>((void*) rowAddress, (int) rowLength));
    }

    internal Cursor(CursorHandle handle) {
        _handle = handle;
    }

    private void EnsureOpen()
    {
        if (_handle.IsClosed) {
            throw new ObjectDisposedException(nameof(Cursor), $"The cursor has been disposed.");
        }
    }
    
    private readonly CursorHandle _handle;
}
