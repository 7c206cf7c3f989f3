/*
 * Reads COMPlus_GCHeapHardLimitPercent and parses it as hexadecimal, so "32" gives 50; an unset or
 * unparseable value gives null.
 */
using System;
using System.Globalization;

namespace Seq.Diagnostics.Reporters.Runtime;

public static class GCLimits
{
    public static int? HeapSizePercent()
    {
        if (int.TryParse(
                Environment.GetEnvironmentVariable("COMPlus_GCHeapHardLimitPercent"),
                NumberStyles.HexNumber,
                null,
                out var value))
        {
            return value;
        }

        return null;
    }
}
