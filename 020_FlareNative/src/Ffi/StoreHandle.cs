/*
 * Owns an open native store. The marshaller creates it through the private constructor, and
 * release zeroes the pointer before closing the store through Bindings.
 */
using System.Runtime.InteropServices;

namespace Flare.Native.Ffi;

internal class StoreHandle : SafeHandle
{
    private StoreHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        return Bindings.StoreClose(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
