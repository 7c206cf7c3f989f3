using System.Runtime.InteropServices;

namespace Flare.Ffi;

internal class CursorHandle : SafeHandle
{
    public CursorHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    /// <summary>
    /// The field is cleared first so the cursor cannot be ended twice. Release failures are logged
    /// but never thrown, because ForFinalizer is used.
    /// </summary>
    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        return Bindings.QueryEnd(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
