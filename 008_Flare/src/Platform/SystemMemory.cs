/*
 * Reports physical memory for IPlatformMemory from the performance information that ProcessStatus
 * returns, turning its page counts into bytes.
 */
using Flare.Platform.Windows;

namespace Flare.Platform
{
    public class SystemMemory: IPlatformMemory
    {
        private readonly bool _treatActivePagesAsFree;

        public SystemMemory(bool treatActivePagesAsFree = false)
        {
            _treatActivePagesAsFree = treatActivePagesAsFree;
        }

        public bool TryGetUtilization(out MemoryUtilization information)
        {
            if (ProcessStatus.TryGetPerformanceInfo(out var performanceInfo))
            {
                // Both counts are multiplied by the page size, so 4,000 pages of 4,096 bytes give
                // 16,384,000 bytes.
                information = new MemoryUtilization
                {
                    TotalBytes =  performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64(),
                    AvailableBytes = performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64(),
                };
                return true;
            }

            // On failure the out value is left at its default, so callers must check the returned
            // flag before using it.
            information = default;
            return false;
        }
    }
}
