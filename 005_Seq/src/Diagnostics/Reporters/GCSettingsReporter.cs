/*
 * Writes the runtime's current garbage collector settings, plus a heap size hard limit percentage,
 * as four values in a "Garbage Collector" data section of a diagnostic report.
 */
using System;
using System.Runtime;
using Seq.Diagnostics.Reports;

namespace Seq.Diagnostics.Reporters
{
    class GCSettingsReporter : IDiagnosticReporter
    {
        public void Report(DiagnosticReport report)
        {
            // Disposed when Report returns, after all four values are written.
            using var data = report.BeginDataSection("Garbage Collector");
            
            data.WriteData("Server GC", GCSettings.IsServerGC);
            data.WriteData("Latency Mode", GCSettings.LatencyMode);
            data.WriteData("Next Gen. 2 LOH Compaction", GCSettings.LargeObjectHeapCompactionMode);
            data.WriteData("Heap Size Hard Limit (%)", Runtime.GCLimits.HeapSizePercent());
        }
    }
}
