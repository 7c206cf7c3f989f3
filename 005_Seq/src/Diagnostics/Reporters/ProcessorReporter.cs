using System.Runtime.Intrinsics.X86;
using Seq.Diagnostics.Reports;
using Seq.Diagnostics.Reporters.Wmi;

namespace Seq.Diagnostics.Reporters;

class ProcessorReporter : IDiagnosticReporter
{
    public void Report(DiagnosticReport report)
    {
        var index = 0;

        foreach (var processor in Processor.GetInstances())
        {
            // The prefix increment numbers sections from 1.
            using var section = report.BeginDataSection($"Processor #{++index}");
            
            section.WriteData("Description", processor.Caption);

            // Properties with no value are left out of the section rather than written as empty.
            if (!processor.IsNumberOfCoresNull)
                section.WriteData("Cores", processor.NumberOfCores);

            if (!processor.IsNumberOfEnabledCoreNull)
                section.WriteData("Enabled Cores", processor.NumberOfEnabledCore);

            if (!processor.IsNumberOfLogicalProcessorsNull)
                section.WriteData("Logical Processors", processor.NumberOfLogicalProcessors);

            if (!processor.IsMaxClockSpeedNull)
                section.WriteData("Maximum Clock Speed", processor.MaxClockSpeed);

            // These flags describe the CPU this process runs on, so every processor section shows
            // the same values.
            section.WriteData("Supports AVX2", Avx2.IsSupported);
            section.WriteData("Supports SSE4.2", Sse42.IsSupported);
        }
    }

    public int Order => 3;
}
