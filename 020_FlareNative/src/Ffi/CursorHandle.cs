using System.Runtime.InteropServices;

namespace Flare.Native.Ffi;

internal class CursorHandle : SafeHandle
{
    public CursorHandle() : base(IntPtr.Zero, true)
    {
    }

    /// <summary>
    /// Filled in when the cursor is ended, so it can be read after Close.
    /// </summary>
    public FlareQueryStatistics Statistics { get; private set; }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    /// <summary>
    /// The field is cleared first so the cursor cannot be ended twice. Release failures are logged
    /// but never thrown, because ForFinalizer is used.
    /// </summary>
    private bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        var result = Bindings.QueryEnd(actualHandle, out var statistics, Result.NonSuccessResultHandling.ForFinalizer());
        Statistics = statistics;
        return result.IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
