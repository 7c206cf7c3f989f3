/*
 * Measures what share of the runtime's available memory the current process's working set takes.
 * Start runs a loop on the worker pool that samples this ratio, compares it with the three
 * thresholds, and stores the results in volatile flags that other threads read through the
 * properties. The loop then waits one interval or until cancellation. Until the first sample all
 * three flags read false.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Seq.Workers;

namespace Seq.Performance
{
    /// <summary>
    /// Fractions of physical memory that mark the cache as under-used, at capacity, or over-used.
    /// </summary>
    public class MemoryThresholds
    {
        public MemoryThresholds(double underutilizationThreshold, double capacityThreshold, double overutilizationThreshold)
        {
            UnderutilizationThreshold = underutilizationThreshold;
            CapacityThreshold = capacityThreshold;
            OverutilizationThreshold = overutilizationThreshold;
        }

        public double UnderutilizationThreshold { get; }
        public double CapacityThreshold { get; }
        public double OverutilizationThreshold { get; }
    }

    /// <summary>
    /// Samples the share of physical memory in use every five seconds, once started.
    /// </summary>
    public class MemoryMonitor
    {
        readonly WorkerPool _workerPool;
        readonly MemoryThresholds _thresholds;
        readonly TimeSpan _samplingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Written only by the monitoring loop and read from other threads, so volatile makes each
        /// read see the latest sample.
        /// </summary>
        volatile bool _isUnderutilized, _isAtCapacity, _isOverutilized;

        public MemoryMonitor(WorkerPool workerPool, MemoryThresholds thresholds)
        {
            _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
            _thresholds = thresholds ?? throw new ArgumentNullException(nameof(thresholds));
        }

        public bool IsUnderutilized => _isUnderutilized;
        public bool IsAtCapacity => _isAtCapacity;
        public bool IsOverutilized => _isOverutilized;

        public void Start()
        {
            _workerPool.Run("Memory monitoring", cancel =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    var load = GetSample();
                    // Each flag is tested on its own. With thresholds of 0.5, 0.8 and 0.9, a load
                    // of 0.85 sets only IsAtCapacity, while 0.95 sets both IsAtCapacity and
                    // IsOverutilized.
                    _isUnderutilized = load <= _thresholds.UnderutilizationThreshold;
                    _isAtCapacity = load >= _thresholds.CapacityThreshold;
                    _isOverutilized = load >= _thresholds.OverutilizationThreshold;
                    // Returns early when cancellation is signalled, so the loop exits without
                    // waiting out the interval.
                    cancel.WaitHandle.WaitOne(_samplingInterval);
                }
            });
        }

        static double GetSample()
        {
            var total = GetTotalPhysicalMemory();
            // Unknown total memory gives a load of 0, which marks the process as under-used
            // whenever that threshold is at least 0.
            if (total == null || total == 0) return 0;
            using (var process = Process.GetCurrentProcess())
                return (double)process.WorkingSet64 / total.Value;
        }

        /// <summary>
        /// The physical memory available to the process, in bytes, when the runtime knows it.
        /// </summary>
        public static long? GetTotalPhysicalMemory()
        {
            var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            // A non-positive total is reported as unknown.
            return total > 0 ? total : (long?)null;
        }
    }
}
