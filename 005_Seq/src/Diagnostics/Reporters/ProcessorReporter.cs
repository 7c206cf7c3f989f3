/*
 * Writes processor details into the diagnostic report, choosing the source by operating system. On
 * Windows, each instance from Processor.GetInstances gets its own numbered data section.
 * Elsewhere, TryGetProcessorStats asks the Linux or macOS reader for key/value pairs and, if that
 * succeeds, writes them all into one section.
 */
using System.ComponentModel;
using System.Runtime.Intrinsics.X86;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Reporters.Wmi;

namespace Seq.Diagnostics.Reporters;

class ProcessorReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        if (!OperatingSystem.IsWindows())
        {
            // lscpu and sysctl describe the machine as a whole, in one section written as they name it.
            if (TryGetProcessorStats(out var information))
            {
                using var section = report.BeginDataSection("Processor #1");
                foreach (var (key, value) in information!)
                    section.WriteData(key, value);
            }

            return;
        }

        // Section titles count from 1 because the prefix increment runs before the title is built,
        // so the first instance becomes "Processor #1".
        var index = 0;

        foreach (var processor in Processor.GetInstances())
        {
            using var section = report.BeginDataSection($"Processor #{++index}");
            
            section.WriteData("Description", processor.Caption);

            // Each count is written only when the instance reports a value, so a section may leave
            // out any of these lines.
            if (!processor.IsNumberOfCoresNull)
                section.WriteData("Cores", processor.NumberOfCores);

            if (!processor.IsNumberOfEnabledCoreNull)
                section.WriteData("Enabled Cores", processor.NumberOfEnabledCore);

            if (!processor.IsNumberOfLogicalProcessorsNull)
                section.WriteData("Logical Processors", processor.NumberOfLogicalProcessors);

            if (!processor.IsMaxClockSpeedNull)
                section.WriteData("Maximum Clock Speed", processor.MaxClockSpeed);

            // These flags describe the intrinsics available to the running process, not to this
            // instance, so every section repeats the same two values.
            section.WriteData("Supports AVX2", Avx2.IsSupported);
            section.WriteData("Supports SSE4.2", Sse42.IsSupported);
        }
    }

    static bool TryGetProcessorStats(out Dictionary<string, string>? information)
    {
        information = null;
        try
        {
            // On a platform that is neither Linux nor macOS this yields false, information stays
            // null and no section is written.
            return OperatingSystem.IsLinux() ? Linux.Processor.TryGetProcessorStats(out information) :
                OperatingSystem.IsMacOS() && MacOS.Processor.TryGetProcessorStats(out information);
        }
        catch (Win32Exception)
        {
            // The reader's program is not installed.
            return false;
        }
    }

    public int Order => 3;
}
