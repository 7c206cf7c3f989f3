/*
 * Owns a native indexer pointer and ends it when released; zero marks an invalid handle that needs
 * no end call.
 */
using System.Runtime.InteropServices;

namespace Flare.Native.Ffi;

internal class IndexerHandle : SafeHandle
{
    private IndexerHandle() : base(IntPtr.Zero, true)
    {
    }

    protected override bool ReleaseHandle() =>
        handle == IntPtr.Zero ||
        DoReleaseHandle(ref handle);

    private static bool DoReleaseHandle(ref nint handle)
    {
        var actualHandle = handle;
        handle = 0;
        // Ignore handling keeps a failing end call from throwing during release.
        return Bindings.IndexEnd(actualHandle, Result.NonSuccessResultHandling.ForFinalizer()).IsSuccess();
    }

    public override bool IsInvalid => handle == IntPtr.Zero;
}
