/*
 * Samples system memory utilization every five seconds in a worker-pool task, keeps the last ten
 * samples, and derives three flags from the newest unbroken run of samples past each threshold.
 * The public checks also require a fresh sample to still be past its threshold, so a state is
 * entered only after a run of samples but left as soon as utilization moves back. MemoryThresholds
 * supplies the three levels as fractions derived from a target utilization, and None gives all
 * zeros to disable metering.
 */
using Flare.Platform;
using Flare.Time;
using Flare.Workers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Flare.Diagnostics.Memory
{
    /// <summary>
    /// Tracks aggregate system memory utilization.
    /// </summary>
    public class MemoryMonitor
    {
        private readonly ILogger _log = Log.ForContext<MemoryMonitor>();

        private readonly WorkerPool _workerPool;
        private readonly IPlatformMemory _memory;
        private readonly MemoryThresholds _thresholds;
        private readonly object _sync = new object();
        /// <summary>
        /// Guarded by _sync and written only by the sampling loop, with the newest sample at the
        /// back.
        /// </summary>
        private readonly Queue<double> _loadHistory = new Queue<double>();
        private const int HistoryLength = 10;
        private readonly TimeSpan _samplingInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Written under _sync by the sampling loop but read without the lock by the public
        /// properties, hence volatile.
        /// </summary>
        private volatile bool _isUnderutilized, _isAtCapacity, _isOverutilized;
        /// <summary>
        /// Run lengths needed: all 10 held samples at or below the underutilization level, the
        /// newest 1 at or above capacity, and the newest 2 at or above the overutilization level.
        /// </summary>
        private const int UnderutilizationWindow = 10;
        private const int CapacityWindow = 1;
        private const int OverutilizationWindow = 2;

        public MemoryThresholds MemoryThresholds => _thresholds;

        /// <summary>
        /// Gets a <see cref="bool"/> indicating whether utilization is lower than expected.
        /// </summary>
        public bool IsUnderutilized => _isUnderutilized && GetSample() <= _thresholds.UnderutilizationThreshold;

        /// <summary>
        /// Gets a <see cref="bool"/> indicating whether utilization is where expected.
        /// </summary>
        public bool IsAtCapacity => _isAtCapacity && GetSample() >= _thresholds.CapacityThreshold;

        /// <summary>
        /// Gets a <see cref="bool"/> indicating whether utilization is higher than expected.
        /// </summary>
        public bool IsOverutilized => _isOverutilized && GetSample() >= _thresholds.OverutilizationThreshold;

        /// <summary>
        /// Gets the current physical utilization.
        /// </summary>
        public double DiagnosticCurrentUtilization => GetSample();

        public MemoryMonitor(IPlatformMemory memory, WorkerPool workerPool, MemoryThresholds thresholds)
        {
            _memory = memory ?? throw new ArgumentNullException(nameof(memory));
            _workerPool = workerPool ?? throw new ArgumentNullException(nameof(workerPool));
            _thresholds = thresholds;
        }

        /// <summary>
        /// Until Start is called no samples are taken, so all three flags stay false.
        /// </summary>
        public void Start() => _workerPool.Run("Sample system memory", Sample, false, false, true);

        private void Sample(CancellationToken cancelSampling)
        {
            // Cancellation is checked only here, so the loop can exit up to one sampling interval
            // after cancellation.
            while (!cancelSampling.IsCancellationRequested)
            {
                try
                {
                    var currentUtilization = GetSample();

                    lock (_sync)
                    {
                        _loadHistory.Enqueue(currentUtilization);

                        while (_loadHistory.Count > HistoryLength)
                        {
                            _loadHistory.Dequeue();
                        }

                        // Reverse walks the samples newest first, and TakeWhile stops at the first
                        // sample that misses the threshold, so only the unbroken recent run
                        // counts. For example, with an overutilization level of 0.9, samples
                        // ending 0.85, 0.92, 0.96 give a run of 2 and set _isOverutilized.
                        _isUnderutilized = _loadHistory.Reverse()
                            .TakeWhile(h => h <= _thresholds.UnderutilizationThreshold)
                            .Count() >= UnderutilizationWindow;

                        _isAtCapacity = _loadHistory.Reverse()
                            .TakeWhile(h => h >= _thresholds.CapacityThreshold)
                            .Count() >= CapacityWindow;

                        _isOverutilized = _loadHistory.Reverse()
                            .TakeWhile(h => h >= _thresholds.OverutilizationThreshold)
                            .Count() >= OverutilizationWindow;
                    }
                }
                catch (Exception e)
                {
                    // A failed sample leaves the previous flags and history in place. It is logged
                    // only when a debugger is attached, and the loop still sleeps and retries.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        Log.Error(e, "Memory sampling failed");
                    }
                }

                Thread.Sleep(_samplingInterval);
            }
        }

        /// <summary>
        /// Each call takes a new platform reading, so every property read costs a sample.
        /// </summary>
        private double GetSample() => _memory.SampleUtilization(_log);
    }

    /// <summary>
    /// Thresholds with hysteresis marking under-, over-, and capacity utilization levels.
    /// </summary>
    public readonly struct MemoryThresholds
    {
        private MemoryThresholds(double capacity, double under, double over)
        {
            CapacityThreshold = capacity;
            UnderutilizationThreshold = under;
            OverutilizationThreshold = over;
        }

        public double CapacityThreshold { get; }

        public double UnderutilizationThreshold { get; }

        public double OverutilizationThreshold { get; }

        /// <summary>
        /// Every FromFraction result has a capacity of at least 0.20, so only None() or a default
        /// struct value is disabled.
        /// </summary>
        public bool IsEnabled => CapacityThreshold > 0;

        /// <summary>
        /// Generates normal metering thresholds for the given <paramref name="desiredUtilization"/>.
        /// </summary>
        /// <param name="desiredUtilization">The level of utilization to target as a fraction. Min 0.25, max 0.95.</param>
        public static MemoryThresholds FromFraction(double desiredUtilization)
        {
            // For example, 0.8 gives capacity 0.75, under 0.55 and over 0.8, while 0.1 is clamped
            // to 0.25, giving 0.20, 0.0 and 0.25.
            var clamped = Math.Max(0.25, Math.Min(0.95, desiredUtilization));

            var capacity = clamped - 0.05;
            var under = clamped - 0.25;
            var over = clamped;

            return new MemoryThresholds(capacity, under, over);
        }

        /// <summary>
        /// Creates a special instruction passthrough threshold configuration.
        /// This instructs <see cref="MemoryMonitor"/> to always claim utilization is capacity.
        /// </summary>
        public static MemoryThresholds None() => new(0, 0, 0);

        public static MemoryThresholds FromBytes(IPlatformMemory memory, long desiredCapacity)
        {
            var total = memory.TotalBytes();

            if (!total.HasValue)
            {
                // An unknown total falls back to the size-based default, which queries TotalBytes
                // again.
                return Default(memory);
            }

            // For example, 6 GiB desired of 8 GiB total gives 0.75 before clamping.
            return MemoryThresholds.FromFraction(desiredCapacity / (double) total.Value);
        }

        /// <summary>
        /// Provides a default configuration.
        /// </summary>
        public static MemoryThresholds Default(IPlatformMemory memory)
        {
            var total = memory.TotalBytes();

            if (!total.HasValue)
            {
                Log.Warning("Memory information could not be retrieved; the minimum default utilization target will be used.");
                return MemoryThresholds.FromFraction(0.7);
            }

            // Machines under 3 GiB target 0.7, under 4 GiB 0.8, and anything larger 0.9.
            switch (total.Value)
            {
                case < TinyMachineTotalBytesLimit:
                    return MemoryThresholds.FromFraction(0.7);
                case < SmallMachineTotalBytesLimit:
                    return MemoryThresholds.FromFraction(0.8);
                default:
                    return MemoryThresholds.FromFraction(0.9);
            }
        }

        /// <summary>
        /// These are 3 GiB and 4 GiB in bytes.
        /// </summary>
        private const long TinyMachineTotalBytesLimit = 3L << 30;
        private const long SmallMachineTotalBytesLimit = 4L << 30;
    }
}
