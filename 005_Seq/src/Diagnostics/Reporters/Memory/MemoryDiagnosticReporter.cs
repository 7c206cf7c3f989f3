/*
 * Writes a System Memory section from the platform's performance information. Most figures arrive
 * as page counts and are multiplied by the page size to give bytes. Utilization is the share of
 * physical memory that is not available. When the call fails, the section holds a single false
 * result entry instead.
 */
using System;
using Seq.Diagnostics.Reports;
using Flare.Platform.Windows;

namespace Seq.Diagnostics.Reporters.Memory;

public class MemoryDiagnosticReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        WriteMemorySection(report);
    }

    static void WriteMemorySection(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("System Memory");

        if (ProcessStatus.TryGetPerformanceInfo(out var performanceInfo))
        {
            // Bytes equal pages times page size: 4,194,304 pages of 4,096 bytes gives
            // 17,179,869,184.
            section.WriteData("Physical Total", performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
            section.WriteData("Physical Available", performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64());
            // Utilization is 1 minus available divided by total, so 1,048,576 available of
            // 4,194,304 total gives 0.75. The cast to double keeps the division from truncating to
            // zero.
            section.WriteData("Physical Utilization", 1.0 - ((double)performanceInfo.PhysicalAvailable.ToInt64() / performanceInfo.PhysicalTotal.ToInt64()));

            section.WriteData("Commit Limit", performanceInfo.CommitLimit.ToInt64() * performanceInfo.PageSize.ToInt64());
            section.WriteData("Commit Peak", performanceInfo.CommitPeak.ToInt64() * performanceInfo.PageSize.ToInt64());
            section.WriteData("Commit Total", performanceInfo.CommitTotal.ToInt64() * performanceInfo.PageSize.ToInt64());

            // These three values are plain counts, so they are not scaled by the page size.
            section.WriteData("Process Count", performanceInfo.ProcessCount);
            section.WriteData("Handle Count", performanceInfo.HandlesCount);
            section.WriteData("Thread Count", performanceInfo.ThreadCount);

            section.WriteData("Kernel Total", performanceInfo.KernelTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
            section.WriteData("Kernel Paged", performanceInfo.KernelPaged.ToInt64() * performanceInfo.PageSize.ToInt64());
            section.WriteData("Kernel Non-paged", performanceInfo.KernelNonPaged.ToInt64() * performanceInfo.PageSize.ToInt64());

            section.WriteData("Page Size", performanceInfo.PageSize.ToInt64());

            section.WriteData("System Cache", performanceInfo.SystemCache.ToInt64() * performanceInfo.PageSize.ToInt64());
        }
        else
        {
            section.WriteData("GetPerformanceInfo() Result", false);
        }
    }

    public int Order => 5;
}
