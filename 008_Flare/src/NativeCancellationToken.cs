/*
 * Owns a native cancellation token handle used by queries; CreateLinked registers a callback so
 * canceling a .NET CancellationToken also cancels the native one, and Dispose removes that
 * registration before closing the handle.
 */
using Flare.Ffi;
using Flare.Ffi.Result;

namespace Flare;

public sealed class NativeCancellationToken : IDisposable {
    public static NativeCancellationToken Create() {
        Bindings.CancellationTokenCreate(out var handle, NonSuccessResultHandling.Throw());
        return new NativeCancellationToken(handle);
    }

    public static NativeCancellationToken CreateLinked(CancellationToken cancel) {
        Bindings.CancellationTokenCreate(out var handle, NonSuccessResultHandling.Throw());
        var token = new NativeCancellationToken(handle);
        // The callback captures the token itself; Cancel skips the native call once the handle is
        // closed, so a cancellation arriving after Dispose does nothing.
        token._unregister = cancel.Register(() => { token.Cancel(); });
        return token;
    }

    public void Cancel() {
        if (!_handle.IsClosed) {
            Bindings.CancellationTokenCancel(_handle, NonSuccessResultHandling.Throw());
        }
    }

    public void Dispose() {
        _unregister?.Dispose();
        _handle.Close();
        _handle.Dispose();
    }

    private NativeCancellationToken(CancellationTokenHandle handle) {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    internal CancellationTokenHandle Handle { get { return _handle; } }
    
    private readonly CancellationTokenHandle _handle;
    private IDisposable? _unregister;
}
