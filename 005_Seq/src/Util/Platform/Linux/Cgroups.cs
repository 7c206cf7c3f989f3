/*
 * Reads the memory limit, current usage and file-page statistics of the Linux control group the
 * process runs in. It picks the cgroup v1 path when that file exists and the v2 path otherwise.
 * TryGetUtilization reads the limit, then the usage, then memory.stat parsed into a name-to-number
 * map, and counts reclaimable file cache as available memory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Seq.Util.Platform.Linux;

static class Cgroups
{
    // Legacy still::
    // - v1 (/sys/fs/cgroup/memory/memory.limit_in_bytes), or
    // - v2 (/sys/fs/cgroup/memory.max)
    static string MemoryMax()
    {
        // Only the v1 file's presence is tested, so the v2 path is returned without checking that
        // it exists, and callers test existence themselves.
        if (!File.Exists("/sys/fs/cgroup/memory/memory.limit_in_bytes"))
            return "/sys/fs/cgroup/memory.max";
        return "/sys/fs/cgroup/memory/memory.limit_in_bytes";
    }

    // Legacy still::
    // - v1 (/sys/fs/cgroup/memory/memory.usage_in_bytes), or
    // - v2 (/sys/fs/cgroup/memory.current)
    static string MemoryCurrent()
    {
        if (!File.Exists("/sys/fs/cgroup/memory/memory.usage_in_bytes"))
            return "/sys/fs/cgroup/memory.current";
        return "/sys/fs/cgroup/memory/memory.usage_in_bytes";
    }

    // Legacy still::
    // - v1 (/sys/fs/cgroup/memory/memory.stat), or
    // - v2 (/sys/fs/cgroup/memory.stat)
    static string MemoryStat()
    {
        if (!File.Exists("/sys/fs/cgroup/memory/memory.stat"))
            return "/sys/fs/cgroup/memory.stat";
        return "/sys/fs/cgroup/memory/memory.stat";
    }

    /// <summary>
    /// Returns true whenever parsing completes, with each stat name mapped to its value.
    /// </summary>
    public static bool TryGetMemoryStat(out Dictionary<string, long> information)
    {
        using var f = File.OpenText(MemoryStat());
        information = ProcIntegerFieldParser.Parse(f);
        return true;
    }

    public static bool TryGetUtilization(decimal activeFilePageDiscount, out MemoryUtilization information)
    {
        if (!System.IO.File.Exists(MemoryMax()))
        {
            information = default;
            return false;
        }

        var rawMemoryMax = System.IO.File.ReadAllText(MemoryMax());
        // A limit that is not an integer, such as the word max that v2 writes when no limit is
        // set, makes the method report no utilization.
        if (!long.TryParse(rawMemoryMax, NumberStyles.Integer, CultureInfo.InvariantCulture, out var memoryMax))
        {
            information = default;
            return false;
        }

        var rawMemoryCurrent = System.IO.File.ReadAllText(MemoryCurrent());
        var memoryCurrent = long.Parse(rawMemoryCurrent, CultureInfo.InvariantCulture);

        if (!TryGetMemoryStat(out var memoryStat))
        {
            information = default;
            return false;
        }

        if (!TryGetInactiveFileStat(memoryStat, out var inactiveFileBytes))
        {
            information = default;
            return false;
        }

        if (!TryGetActiveFileStat(memoryStat, out var activeFileBytes))
        {
            information = default;
            return false;
        }

        // Inactive file pages count in full and active ones are scaled by the discount: max 1000,
        // current 800, inactive 100, active 200 and discount 0.5 give 200 reclaimable and 1000 -
        // 800 + 200 = 400 available.
        var usedFileBytes = inactiveFileBytes + (long)(activeFilePageDiscount * activeFileBytes);

        information = new MemoryUtilization
        {
            TotalBytes = memoryMax,
            AvailableBytes = memoryMax - memoryCurrent + usedFileBytes
        };

        return true;
    }

    // Kubernetes Alpine::
    // - total_active_file 474181632
    // Ubuntu 20.04 (WSL)::
    // - active_file 1478017024
    public static bool TryGetActiveFileStat(Dictionary<string, long> memoryStat, out long active)
    {
        // Prefers the total_ key and falls back to the plain key.
        return memoryStat.TryGetValue("total_active_file", out active) ||
               memoryStat.TryGetValue("active_file", out active);
    }

    // Kubernetes Alpine::
    // - total_inactive_file 90706944
    // Ubuntu 20.04 (WSL)::
    // - inactive_file 1117806592
    public static bool TryGetInactiveFileStat(Dictionary<string, long> memoryStat, out long inactive)
    {
        return memoryStat.TryGetValue("total_inactive_file", out inactive) ||
               memoryStat.TryGetValue("inactive_file", out inactive);
    }    
}
