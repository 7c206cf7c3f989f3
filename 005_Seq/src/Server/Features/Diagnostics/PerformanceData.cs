/*
 * Reports process uptime, thread pool availability and memory figures as a "Process" section of
 * the diagnostic report, and can log the uptime through Serilog. Uptime is measured from _upSince,
 * which is set when the object is constructed.
 */
using System;
using System.Threading;
using Autofac;
using Serilog;
using System.Diagnostics;
using Seq.Server.Features.Diagnostics.Reporting;

namespace Seq.Server.Features.Diagnostics;

class PerformanceData : IStartable, IDiagnosticReporter
{
    public TimeSpan Uptime => DateTime.UtcNow - _upSince;

    public long WorkingSetBytes => Environment.WorkingSet;

    ThreadPoolMetrics CurrentThreadPoolMetrics
    {
        get
        {
            // GetAvailableThreads returns how many more threads the pool could start before
            // reaching its maximums, not how many threads exist.
            ThreadPool.GetAvailableThreads(out var workerThreads, out var completionPortThreads);
            return new ThreadPoolMetrics
            {
                AvailableUser = workerThreads,
                AvailableIocp = completionPortThreads
            };
        }
    }

    /// <summary>
    /// Autofac starts IStartable components when the container is built, so this empty method still
    /// makes the instance, and with it _upSince, exist from startup rather than from first use.
    /// </summary>
    public void Start()
    {
    }

    public void WriteUptime()
    {
        var logger = Log.ForContext<PerformanceData>();
        // N2 rounds the day count to two places, so 36 hours is logged as 1.50 days.
        logger.Information("Seq has been running for {UptimeDays:N2} days ({Uptime})", Uptime.TotalDays, Uptime);
    }

    /// <summary>
    /// Report and Order are implemented explicitly, so they can be reached only through
    /// IDiagnosticReporter.
    /// </summary>
    void IDiagnosticReporter.Report(DiagnosticReport report)
    {
        using var section = report.BeginDataSection("Process");

        section.WriteData("Uptime", Uptime.ToString("c"));

        var threadPoolMetrics = CurrentThreadPoolMetrics;
        section.WriteData("Thread Pool Threads Available", threadPoolMetrics.AvailableUser);
        section.WriteData("Thread Pool IOCP Threads Available", threadPoolMetrics.AvailableIocp);

        var current = Process.GetCurrentProcess();

        section.WriteData("Working Set (Allocated)", current.WorkingSet64);
        section.WriteData("Working Set (Mapped)", Environment.WorkingSet);
        // Passing false reads the managed heap size without forcing a collection first.
        section.WriteData("GC Memory", GC.GetTotalMemory(false));
        section.WriteData("Paged Memory", current.PagedMemorySize64);
        section.WriteData("Paged System Memory", current.PagedSystemMemorySize64);
        section.WriteData("Non-paged System Memory", current.NonpagedSystemMemorySize64);
        section.WriteData("Private Memory", current.PrivateMemorySize64);
        section.WriteData("Handle Count", current.HandleCount);
        section.WriteData("Thread Count", current.Threads.Count);
    }

    int IDiagnosticReporter.Order => 30;

    // ReSharper disable once InconsistentNaming
    readonly DateTime _upSince = DateTime.UtcNow;

    private sealed class ThreadPoolMetrics
    {
        public int AvailableUser { get; set; }
        public int AvailableIocp { get; set; }
    }
}
