/*
 * Fills a "System Memory" data section of a diagnostic report from system performance figures
 * returned by ProcessStatus.TryGetPerformanceInfo. Fields counted in pages are multiplied by the
 * page size to give bytes. Process, handle and thread counts are written unchanged. If the query
 * fails, the section holds only a false result flag. DiagnosticReportCollector runs reporters in
 * ascending Order, and this reporter's Order is 5.
 */
using Seq.Engine.Diagnostics.Reporting;
using Flare.Platform.Windows;
using Seq.Diagnostics.Reports;

namespace Seq.Engine.Diagnostics.Memory;

/// <summary>
/// Reports diagnostic memory information.
/// </summary>
public class MemoryDiagnosticReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        WriteMemorySection(report);
    }

    private static void WriteMemorySection(DiagnosticReport report)
    {
        using (var section = report.BeginDataSection("System Memory"))
        {
            if (ProcessStatus.TryGetPerformanceInfo(out var performanceInfo))
            {
                // Page counts become bytes here; for example, 4,000,000 pages × 4096 gives
                // 16,384,000,000 bytes.
                section.WriteData("Physical Total", performanceInfo.PhysicalTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Physical Available", performanceInfo.PhysicalAvailable.ToInt64() * performanceInfo.PageSize.ToInt64());
                // The fraction in use is computed from page counts, so the page size cancels out:
                // 1 − 1,000/4,000 = 0.75. The cast to double keeps the division from being integer
                // division.
                section.WriteData("Physical Utilization", 1d - (double) performanceInfo.PhysicalAvailable.ToInt64() / performanceInfo.PhysicalTotal.ToInt64());
                section.WriteData("Commit Limit", performanceInfo.CommitLimit.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Commit Peak", performanceInfo.CommitPeak.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Commit Total", performanceInfo.CommitTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Process Count", performanceInfo.ProcessCount);
                section.WriteData("Handle Count", performanceInfo.HandlesCount);
                section.WriteData("Thread Count", performanceInfo.ThreadCount);
                section.WriteData("Kernel Total", performanceInfo.KernelTotal.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Kernel Paged", performanceInfo.KernelPaged.ToInt64() * performanceInfo.PageSize.ToInt64());
                section.WriteData("Kernel Non-paged", performanceInfo.KernelNonPaged.ToInt64() * performanceInfo.PageSize.ToInt64());
                // The page size is already in bytes, so it is written without multiplying.
                section.WriteData("Page Size", performanceInfo.PageSize.ToInt64());
                section.WriteData("System Cache", performanceInfo.SystemCache.ToInt64() * performanceInfo.PageSize.ToInt64());
            }
            else
            {
                // When the query fails, this flag is the only entry, and no partial figures are
                // written.
                section.WriteData("GetPerformanceInfo() Result", false);
            }
        }
    }

    /// <summary>
    /// Reporters with a lower Order are written into the report before this one.
    /// </summary>
    public int Order => 5;
}
