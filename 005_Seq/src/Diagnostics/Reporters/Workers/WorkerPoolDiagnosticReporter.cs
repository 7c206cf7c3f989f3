/*
 * Adds an Activity section to the diagnostic report with the running time of each worker currently
 * running in the pool.
 */
using Seq.Engine.Workers;
using Seq.Diagnostics.Reports;
using System;

namespace Seq.Diagnostics.Reporters.Workers;

public class WorkerPoolDiagnosticReporter : IDiagnosticReporter
{
    readonly WorkerPool _workerPool;

    public WorkerPoolDiagnosticReporter(WorkerPool workerPool)
    {
        _workerPool = workerPool;
    }

    public void Report(DiagnosticReport report)
    {
        var workers = _workerPool.GetRunningWorkers();

        using (var section = report.BeginDataSection("Activity")) {
            // One timestamp serves all workers, so every running time is measured against the same
            // instant; "c" formats as [d.]hh:mm:ss, e.g. 1.02:00:00.
            var now = DateTime.UtcNow;
            
            foreach (var worker in workers)
            {
                var runningTime = now - worker.StartedAtUtc;
                section.WriteData($"Task \"{worker.Description}\" Running Time", runningTime.ToString("c"));
            }
        }
    }
}
