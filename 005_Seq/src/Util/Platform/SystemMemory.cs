using Flare.Platform.Windows;
using Seq.Util.Platform.Linux;

namespace Seq.Util.Platform;

/// <summary>
/// The system's memory: on Windows from the process status API; on Linux the cgroup's limit when
/// one is set, else /proc/meminfo. Elsewhere no figures are available.
/// </summary>
public class SystemMemory : IPlatformMemory
{
    readonly decimal _activeFilePageDiscount;

    /// <param name="activeFilePageDiscount">The share of a cgroup's active file pages counted as
    /// available; none when null.</param>
    public SystemMemory(decimal? activeFilePageDiscount)
    {
        _activeFilePageDiscount = activeFilePageDiscount ?? 0m;
    }

    public bool TryGetUtilization(out MemoryUtilization information)
    {
        if (OperatingSystem.IsWindows())
        {
            if (ProcessStatus.TryGetPerformanceInfo(out var performanceInfo))
            {
                information = new MemoryUtilization
                {
                    TotalBytes = performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64(),
                    AvailableBytes = performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64()
                };
                return true;
            }
        }
        else if (OperatingSystem.IsLinux())
        {
            if (Cgroups.TryGetUtilization(_activeFilePageDiscount, out information))
                return true;

            if (Proc.TryGetMemInfo(out var values))
            {
                var memInfo = MemInfo.FromDictionary(values);
                information = new MemoryUtilization { TotalBytes = memInfo.MemTotalBytes, AvailableBytes = memInfo.MemAvailableBytes };
                return true;
            }
        }

        information = default;
        return false;
    }
}
