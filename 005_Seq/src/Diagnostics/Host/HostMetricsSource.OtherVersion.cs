/*
 * Builds a fixed set of host metrics under one scope when the source is constructed, and returns
 * that same set on every read. Each value wraps a delegate over the .NET runtime, the current
 * process, the injected memory and processor samplers, or the storage tracker. Figures are
 * therefore taken when a value is computed, not when the source is built. Free disk space is the
 * one metric whose kind of value depends on state read at construction.
 */
using System.Diagnostics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Features.DiskStorage;
using Seq.Util.Platform;

namespace Seq.Diagnostics.Host
{
    class HostMetricsSource : IMetricsSource
    {
        /// <summary>
        /// All metrics share this scope, so they report under one name.
        /// </summary>
        const string ScopeName = "Seq.Host";

        /// <summary>
        /// Filled once by the constructor and not changed afterwards; ReadMetrics returns this
        /// array directly.
        /// </summary>
        readonly Metric[] _metrics;

        /// <summary>
        /// Only storageTracker may be omitted. The other dependencies are captured by the metric
        /// delegates and used each time a value is computed.
        /// </summary>
        public HostMetricsSource(UptimeTracker uptimeTracker, IPlatformMemory memory, IPlatformProcessor processor, FreeStorageSpaceTracker? storageTracker = null)
        {
            // The GC heap figures come from GC.GetGCMemoryInfo(GCKind.FullBlocking), so they
            // describe the most recent full blocking collection rather than the live heap.
            // dotnet_gc_memory_used calls GC.GetTotalMemory(false), which does not force a
            // collection. Pause time is a double truncated to long, so 2.7 percent reports as 2.
            var metrics = new List<Metric>
            {
                new(
                    scopeName: ScopeName,
                    metricName: "process_uptime",
                    kind: MetricKind.SnapshotInt64,
                    description: "The time elapsed since the current Seq process started.",
                    value: new ComputedInt64MetricValue(() => (long)uptimeTracker.Uptime.TotalMilliseconds),
                    unit: "ms"),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_thread_pool_current_threads",
                    kind: MetricKind.SnapshotInt64,
                    description: "The number of threads currently in the shared .NET thread pool.",
                    value: new ComputedInt64MetricValue(() => ThreadPool.ThreadCount)),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_thread_pool_threads_available",
                    kind: MetricKind.SnapshotInt64,
                    description: "The number of threads available in the shared .NET thread pool.",
                    value: new ComputedInt64MetricValue(() =>
                    {
                        // GetAvailableThreads returns the worker and IO completion counts
                        // together; this metric keeps only the worker count.
                        ThreadPool.GetAvailableThreads(out int availableWorkerThreads, out _);
                        return availableWorkerThreads;
                    })),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_thread_pool_iocp_threads_available",
                    kind: MetricKind.SnapshotInt64,
                    description: "The number of IO completion port threads available in the shared .NET thread pool.",
                    value: new ComputedInt64MetricValue(() =>
                    {
                        // This makes the same call as the worker metric but keeps the IO
                        // completion port count instead.
                        ThreadPool.GetAvailableThreads(out _, out int availableIocpThreads);
                        return availableIocpThreads;
                    })),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_gc_memory_used",
                    kind: MetricKind.SnapshotInt64,
                    description: "The memory in use by the .NET heap, excluding fragmentation.",
                    value: new ComputedInt64MetricValue(() => GC.GetTotalMemory(false)),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_gc_memory_total",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total memory in use by the .NET heap.",
                    value: new ComputedInt64MetricValue(() => GC.GetGCMemoryInfo(GCKind.FullBlocking).HeapSizeBytes),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_gc_memory_fragmented",
                    kind: MetricKind.SnapshotInt64,
                    description: "The amount of fragmentation in the .NET heap.",
                    value: new ComputedInt64MetricValue(() => GC.GetGCMemoryInfo(GCKind.FullBlocking).FragmentedBytes),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "dotnet_gc_pause_time",
                    kind: MetricKind.SnapshotInt64,
                    description: "The proportion of process runtime spent in GC.",
                    value: new ComputedInt64MetricValue(() => (long)GC.GetGCMemoryInfo(GCKind.FullBlocking).PauseTimePercentage),
                    unit: "%"),
            };

            // One Process instance is captured by every process metric below. Process caches what
            // it reads, so each delegate calls Refresh first; without it, every reading would
            // repeat the first sample.
            var process = Process.GetCurrentProcess();

            // Processor usage may be unavailable: a null sample reports -1, and a sample of 37.9
            // is truncated to 37. Memory utilization is scaled by 100 and truncated, so a sample
            // of 0.456 reports 45.
            metrics.AddRange([
                new Metric(
                    scopeName: ScopeName,
                    metricName: "process_memory_physical",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total physical memory allocated by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.WorkingSet64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_paged",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of paged memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.PagedMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_non_paged",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of non-paged memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.NonpagedSystemMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_system_paged",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of paged system memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.PagedSystemMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_system_non_paged",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of non-paged system memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.NonpagedSystemMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_private",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of private memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.PrivateMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_memory_virtual",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of virtual memory by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.VirtualMemorySize64; }),
                    unit: "bytes"),

                new(
                    scopeName: ScopeName,
                    metricName: "process_handles",
                    kind: MetricKind.SnapshotInt64,
                    description: "The number of handles in use by the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.HandleCount; })),

                new(
                    scopeName: ScopeName,
                    metricName: "process_threads",
                    kind: MetricKind.SnapshotInt64,
                    description: "The number of threads running in the current process.",
                    value: new ComputedInt64MetricValue(() => { process.Refresh(); return process.Threads.Count; })),

                new(
                    scopeName: ScopeName,
                    metricName: "process_cpu_current",
                    kind: MetricKind.SnapshotInt64,
                    description: "The percentage of system CPU used by the current process",
                    value: new ComputedInt64MetricValue(() => (long)(processor.SampleCurrentProcessUsagePercent() ?? -1)),
                    unit: "%"),

                new(
                    scopeName: ScopeName,
                    metricName: "system_memory_utilized",
                    kind: MetricKind.SnapshotInt64,
                    description: "The total amount of virtual memory by the current process.",
                    value: new ComputedInt64MetricValue(() => (long)(memory.SampleUtilization(Serilog.Log.Logger) * 100d)),
                    unit: "%"),
            ]);

            // Whether checking is enabled is decided at construction and free space is read on each
            // reading; if no tracker is given, the default
            // FreeStorageSpace decides whether checking is enabled.
            var storage = storageTracker?.Read() ?? new FreeStorageSpace();
            // IsCheckingEnabled is taken from the snapshot read above and never re-evaluated. When
            // checking is enabled, each value reads the tracker again if there is one, or else
            // reuses that snapshot. A null FreeSpaceRemainingBytes reports 0 bytes. When checking
            // is disabled, the metric is still listed but carries an UnavailableMetricValue.
            metrics.Add(new(
                scopeName: ScopeName,
                metricName: "free_disk_space",
                kind: MetricKind.SnapshotInt64,
                description: "The amount of unused disk space on Seq's storage volume.",
                value: storage.IsCheckingEnabled
                    ? new ComputedInt64MetricValue(() => (storageTracker?.Read() ?? storage).FreeSpaceRemainingBytes.GetValueOrDefault())
                    : new UnavailableMetricValue(),
                unit: "bytes"));

            // Copying to an array fixes the set, so any new metric must be added before this line.
            _metrics = metrics.ToArray();
        }

        /// <summary>
        /// Returns the same array and Metric instances on every call. Readings differ between calls
        /// only through the value delegates.
        /// </summary>
        public IEnumerable<Metric> ReadMetrics()
        {
            return _metrics;
        }
    }
}
