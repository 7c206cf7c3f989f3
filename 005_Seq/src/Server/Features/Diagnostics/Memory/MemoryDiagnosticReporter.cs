/*
 * Writes a "System Memory" data section from the system performance counters. Memory sizes arrive
 * as page counts and are converted to bytes, while process, handle and thread counts are written
 * unchanged. If the counters can't be read, the section holds a single false result entry instead.
 */
using Seq.Server.Features.Diagnostics.Reporting;
using Seq.Util.Platform.Windows;

namespace Seq.Server.Features.Diagnostics.Memory;

public class MemoryDiagnosticReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        WriteMemorySection(report);
    }

    static void WriteMemorySection(DiagnosticReport report)
    {
        using var data = report.BeginDataSection("System Memory");

        if(ProcessStatus.TryGetPerformanceInfo(out var performanceInfo))
        {
            // Multiplying by PageSize turns pages into bytes, so 2,000,000 pages of 4096 bytes
            // gives 8,192,000,000 bytes.
            data.WriteData("Physical Total", performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Physical Available", performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64());
            // This is a fraction in use, not a percentage: 250,000 pages available of 1,000,000
            // total gives 1 - 0.25 = 0.75. The cast to double keeps the division from truncating
            // to zero.
            data.WriteData("Physical Utilization", 1 - ((double)performanceInfo.PhysicalAvailable.ToInt64() /  performanceInfo.PhysicalTotal.ToInt64()));
            data.WriteData("Commit Limit", performanceInfo.CommitLimit.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Commit Peak", performanceInfo.CommitPeak.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Commit Total", performanceInfo.CommitTotal.ToInt64() * performanceInfo.PageSize.ToInt64());

            data.WriteData("Process Count", performanceInfo.ProcessCount);
            data.WriteData("Handle Count", performanceInfo.HandlesCount);
            data.WriteData("Thread Count", performanceInfo.ThreadCount);

            data.WriteData("Kernel Total", performanceInfo.KernelTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Kernel Paged", performanceInfo.KernelPaged.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Kernel Non-paged", performanceInfo.KernelNonPaged.ToInt64() * performanceInfo.PageSize.ToInt64());
            data.WriteData("Page Size", performanceInfo.PageSize.ToInt64());

            data.WriteData("System Cache", performanceInfo.SystemCache.ToInt64() * performanceInfo.PageSize.ToInt64());
        }
        else
        {
            data.WriteData("GetPerformanceInfo() Result", false);
        }
    }
    
    /// <summary>
    /// This value is lower than the native storage query reporter's 32, so an ascending sort by
    /// Order puts this section first.
    /// </summary>
    public int Order { get; } = 5;
}
