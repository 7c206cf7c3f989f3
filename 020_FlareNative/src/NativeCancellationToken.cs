using Flare.Native.Ffi;

namespace Flare.Native;

/// <summary>
/// Similar to <see cref="System.Threading.CancellationToken"/> but shares the memory
/// space of the native Flare instance.
/// </summary>
public sealed class NativeCancellationToken : IDisposable
{
    private readonly CancellationTokenHandle _handle;
    private CancellationTokenRegistration _registration;

    /// <summary>
    /// Private, so every token gets its handle from CancellationTokenCreate.
    /// </summary>
    private NativeCancellationToken(CancellationTokenHandle handle)
    {
        _handle = handle ?? throw new ArgumentNullException(nameof(handle));
    }

    internal CancellationTokenHandle Handle => _handle;

    /// <summary>
    /// Creates a cancellation token.
    /// </summary>
    public static NativeCancellationToken Create()
    {
        Bindings.CancellationTokenCreate(out var handle, Result.NonSuccessResultHandling.Throw());
        return new(handle);
    }

    /// <summary>
    /// Creates a cancellation token that is canceled when <paramref name="cancel"/> is canceled.
    /// </summary>
    public static NativeCancellationToken CreateLinked(CancellationToken cancel)
    {
        var token = Create();

        token._registration = cancel.Register(() => token.Cancel());

        return token;
    }

    /// <summary>
    /// Cancels this token.
    /// </summary>
    public void Cancel()
    {
        // A closed handle is skipped. A linked callback that fires after Dispose then does nothing
        // instead of calling into native code.
        if (!_handle.IsClosed)
        {
            Bindings.CancellationTokenCancel(_handle, Result.NonSuccessResultHandling.Throw());
        }
    }

    public void Dispose()
    {
        _registration.Dispose();
        _handle.Close();
        _handle.Dispose();
    }
}
