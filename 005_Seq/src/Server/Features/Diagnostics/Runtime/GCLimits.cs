/*
 * Reads the GC heap limit percent from its environment variable as hexadecimal, so "32" yields 50;
 * an unset or unparsable value gives null.
 */
using System.Globalization;

namespace Seq.Server.Features.Diagnostics.Runtime;

public static class GCLimits
{
    public static int? HeapSizePercent()
    {
        if (int.TryParse(
                Environment.GetEnvironmentVariable("COMPlus_GCHeapHardLimitPercent"),
                NumberStyles.HexNumber,
                null,
                out var heapSizePercent)) return heapSizePercent;
        return null;
    }
}
