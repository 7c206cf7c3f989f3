/*
 * Owns a native prepared predicate. ReleaseHandle skips a zero handle; otherwise it zeroes the
 * field before calling the native release, so a repeat release makes no second native call.
 */
using System.Runtime.InteropServices;

namespace Flare.Ffi;

internal class PreparedPredicateHandle : SafeHandle
{
    public PreparedPredicateHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        return Bindings.PredicateRelease(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
