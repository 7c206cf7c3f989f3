/*
 * Reports host and process metrics under one scope. Each ReadMetrics call captures one process
 * snapshot and then builds a fixed list that combines free disk space, system memory utilization,
 * uptime and per-process counters. A failed or partial read does not throw out of the list; the
 * affected metric carries UnavailableMetricValue instead. The Windows-only memory fields are null
 * on other systems, so those metrics are unavailable there. The handle count is named as a Windows
 * handle count or a Unix file descriptor count, depending on the OS.
 */
using System.Diagnostics;
using Seq.Engine.Diagnostics.Metrics;
using Seq.Features.DiskStorage;
using Seq.Util.Platform;

namespace Seq.Diagnostics.Host;

partial class HostMetricsSource : IMetricsSource
{
    const string ScopeName = "Seq.Host";

    readonly UptimeTracker _uptimeTracker;
    readonly IPlatformMemory _memory;
    /// <summary>
    /// Optional; when it is null, the free-space metric is reported as unavailable.
    /// </summary>
    readonly FreeStorageSpaceTracker? _storageTracker;

    public HostMetricsSource(UptimeTracker uptimeTracker, IPlatformMemory memory, FreeStorageSpaceTracker? storageTracker = null)
    {
        _memory = memory;
        _uptimeTracker = uptimeTracker;
        _storageTracker = storageTracker;
    }

    public IEnumerable<Metric> ReadMetrics()
    {
        // All the process metrics share one snapshot, so the process is queried once per read and
        // every value describes the same moment. The snapshot is null if capture failed.
        var capture = ProcessSnapshot.TryCapture();

        return
        [
            ReadFreeDiskSpace(),
            ReadSystemMemoryUtilization(),
            new Metric(ScopeName, "process.uptime", MetricKind.Number, "The time elapsed since the current Seq process started.", new StoredDoubleMetricValue(_uptimeTracker.Uptime.TotalSeconds), "s"),
            new Metric(ScopeName, "process.memory.virtual", MetricKind.Number, "The total amount of virtual memory by the current process.", Capture(capture, static c => c.VirtualMemory), "By"),
            new Metric(ScopeName, "process.thread.count", MetricKind.Number, "The number of threads running in the current process.", Capture(capture, static c => c.Threads), "{thread}"),
            OperatingSystem.IsWindows() ?
                new Metric(ScopeName, "process.windows.handle.count", MetricKind.Number, "The number of handles in use by the current process.", Capture(capture, static c => c.Handles), "{handle}") :
                new Metric(ScopeName, "process.unix.file_descriptor.count", MetricKind.Number, "The number of file descriptors in use by the current process.", Capture(capture, static c => c.Handles), "{file_descriptor}"),
            new Metric(ScopeName, "seq.process.memory.private", MetricKind.Number, "The total amount of private memory by the current process.", Capture(capture, static c => c.PrivateMemory), "By"),
            new Metric(ScopeName, "seq.process.memory.paged", MetricKind.Number, "The total amount of paged memory by the current process. Windows only.", Capture(capture, static c => c.PagedMemory), "By"),
            new Metric(ScopeName, "seq.process.memory.system_paged", MetricKind.Number, "The total amount of paged system memory by the current process. Windows only.", Capture(capture, static c => c.PagedSystemMemory), "By"),
            new Metric(ScopeName, "seq.process.memory.system_non_paged", MetricKind.Number, "The total amount of non-paged system memory by the current process. Windows only.", Capture(capture, static c => c.NonpagedSystemMemory), "By"),
        ];
    }

    /// <summary>
    /// Wraps a snapshot field as a stored value. It yields unavailable when the snapshot is null or
    /// the selected field is null, such as PagedMemory off Windows.
    /// </summary>
    static MetricValue Capture(ProcessSnapshot? capture, Func<ProcessSnapshot, long?> read)
    {
        return capture is not null && read(capture) is { } value ? new StoredInt64MetricValue(value) : UnavailableMetricValue.Value;
    }

    Metric ReadSystemMemoryUtilization()
    {
        // Utilization is one minus the available fraction: with a total of 8 GiB and 2 GiB
        // available, it is 1 - 0.25 = 0.75. A missing or zero total, or a missing available count,
        // gives unavailable, which also avoids dividing by zero.
        MetricValue value =
            _memory.TryGetUtilization(out var usage) &&
            usage.TotalBytes is { } total and > 0 &&
            usage.AvailableBytes is { } available
            ? new StoredDoubleMetricValue(1 - available / (double) total)
            : UnavailableMetricValue.Value;

        return new Metric(ScopeName, "system.memory.utilization", MetricKind.Number, "The proportion of system memory in use, from 0 to 1. When Seq runs in a cgroup with a memory limit, this is relative to the limit.", value, "1");
    }

    Metric ReadFreeDiskSpace()
    {
        // Without a tracker, a default FreeStorageSpace stands in. A byte count is reported only
        // when checking is enabled and a remaining-bytes value is present.
        var space = _storageTracker?.Read() ?? new FreeStorageSpace();
        MetricValue valueMetric = space is { IsCheckingEnabled: true, FreeSpaceRemainingBytes: { } bytes }
            ? new StoredInt64MetricValue(bytes)
            : UnavailableMetricValue.Value;

        return new Metric(
            ScopeName,
            "seq.storage.free_space",
            MetricKind.Number,
            "The amount of unused disk space on Seq's storage volume.",
            valueMetric,
            "By");
    }

    /// <summary>
    /// Only the Windows-specific fields are nullable; the others are filled on every successful
    /// capture.
    /// </summary>
    sealed record ProcessSnapshot(long? PagedMemory, long? NonpagedSystemMemory, long? PagedSystemMemory, long PrivateMemory, long VirtualMemory, long Handles, long Threads)
    {
        public static ProcessSnapshot? TryCapture()
        {
            try
            {
                // The Process object is disposed once its properties have been read.
                using var process = Process.GetCurrentProcess();

                var windows = OperatingSystem.IsWindows();
                return new ProcessSnapshot(
                    windows ? process.PagedMemorySize64 : null,
                    windows ? process.NonpagedSystemMemorySize64 : null,
                    windows ? process.PagedSystemMemorySize64 : null,
                    process.PrivateMemorySize64,
                    process.VirtualMemorySize64,
                    process.HandleCount,
                    process.Threads.Count
                );
            }
            catch
            {
                // Any exception while reading process information yields null, which makes every
                // process metric unavailable rather than failing the whole read.
                return null;
            }
        }
    }
}
