/*
 * Owns a native cancellation token. Release zeroes the stored pointer before calling the native
 * release with the finalizer handling, and reports whether that call succeeded.
 */
using System.Runtime.InteropServices;

namespace Flare.Native.Ffi;

internal class CancellationTokenHandle : SafeHandle
{
    public CancellationTokenHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        return Bindings.CancellationTokenRelease(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
