using System.Diagnostics;
using Seq.Util.Platform.Linux;
using Seq.Util.Platform.MacOS;

namespace Seq.Util.Platform;

/// <summary>
/// The memory of the machine, or on Linux of the container when its cgroup sets a limit.
/// </summary>
class SystemMemory : IPlatformMemory
{
    readonly decimal _activeFilePageDiscount;

    /// <summary>
    /// The discount is the share of active file cache that counts as available in a cgroup; none
    /// when it is not given.
    /// </summary>
    public SystemMemory(decimal? activeFilePageDiscount)
    {
        _activeFilePageDiscount = activeFilePageDiscount ?? 0;
    }

    public bool TryGetUtilization(out MemoryUtilization information)
    {
        if (OperatingSystem.IsLinux())
        {
            if (Cgroups.TryGetUtilization(_activeFilePageDiscount, out information))
                return true;

            Proc.TryGetMemInfo(out var values);
            var memInfo = MemInfo.FromDictionary(values);
            information = new MemoryUtilization { TotalBytes = memInfo.MemTotalBytes, AvailableBytes = memInfo.MemAvailableBytes };
            return true;
        }

        if (OperatingSystem.IsMacOS())
        {
            // vm_stat gives page counts but no total.
            using var vmStat = Process.Start(new ProcessStartInfo("vm_stat") { RedirectStandardOutput = true })!;
            var values = VmStatParser.Parse(vmStat.StandardOutput);
            vmStat.WaitForExit();
            information = new MemoryUtilization
            {
                AvailableBytes = (values.GetValueOrDefault("Pages free") + values.GetValueOrDefault("Pages inactive")) * values.GetValueOrDefault("Page size")
            };
            return true;
        }

        if (new Flare.Platform.SystemMemory().TryGetUtilization(out var system))
        {
            information = new MemoryUtilization { TotalBytes = system.TotalBytes, AvailableBytes = system.AvailableBytes };
            return true;
        }

        information = default;
        return false;
    }
}
