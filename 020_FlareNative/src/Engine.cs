using System.Text;
using Flare.Native.Ffi;
using Flare.Native.Util;

namespace Flare.Native;

/// <summary>
/// Process-wide set-up of the native storage library.
/// </summary>
public static class Engine
{
    /// <summary>
    /// Initializes the library once, before any store is opened. A null path turns logging off;
    /// it is sent as an empty string.
    /// </summary>
    public static unsafe void Initialize(string? logFilePath)
    {
        var pathUtf8 = Encoding.UTF8.GetBytes(logFilePath ?? "");
        fixed (byte* pathPtr = Fixable.Array(pathUtf8))
        {
            Bindings.Init((nint)pathPtr, (nuint)pathUtf8.Length, Result.NonSuccessResultHandling.Throw());
        }
    }
}
