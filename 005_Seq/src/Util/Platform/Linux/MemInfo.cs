/*
 * Holds total and available memory taken from a name-to-number map of meminfo entries, with each
 * field left null when its key is missing.
 */
using Seq.Util.Platform.Parsing;
using System.Collections.Generic;

namespace Seq.Util.Platform.Linux;

struct MemInfo
{
    // Non-exhaustive: https://github.com/torvalds/linux/blob/master/fs/proc/meminfo.c
    public long? MemTotalBytes;
    public long? MemAvailableBytes;

    public static MemInfo FromDictionary(IDictionary<string, long> values)
    {
        return new MemInfo
        {
            MemAvailableBytes = values.GetNullable("MemAvailable"),
            MemTotalBytes = values.GetNullable("MemTotal"),
        };
    }
}
