/*
 * Owns a native writer. The marshaller creates it through the private constructor, and release
 * zeroes the pointer before ending the writer natively.
 */
using System.Runtime.InteropServices;

namespace Flare.Native.Ffi;

internal class WriterHandle : SafeHandle
{
    private WriterHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        return Bindings.WriteEnd(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
