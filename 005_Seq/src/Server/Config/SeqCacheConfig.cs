/*
 * Turns the cache settings into memory thresholds: GetMemoryThresholds checks the range of
 * SystemRamTarget and picks a MemoryThresholds factory, passing the platform memory source to the
 * factories that take one. LargeObjectHeapCompaction only carries the chosen compaction mode as a
 * setting here.
 */
extern alias flare;
using System.ComponentModel;
using flare::Flare.Diagnostics.Memory;
using Flare.Platform;

namespace Seq.Server.Config
{
    class SeqCacheConfig
    {
        [Description("Specify how the .NET large object heap is compacted. Allowed values are `Periodic`, " +
                     "`Never`, and `Default` (a version-specific value, currently equivalent to `Periodic`). " +
                     "Compaction can prevent out-of-memory errors in some circumstances, but may result in " +
                     "short availability pauses while compaction takes place.")]
        public LargeObjectHeapCompactionMode LargeObjectHeapCompaction { get; set; }

        [Description("Seq uses RAM heavily to speed up query processing. On shared machines (or local developer " +
                     "workstations) it may be desirable to limit this behavior. Specifying a smaller fractional " +
                     "value here (e.g. `0.5`) will cause Seq to release memory once system memory usage surpasses " +
                     "the threshold (e.g. 50%). If the value specified is greater than 1.0, it will be" +
                     "treated as an absolute byte value. The value may be set to zero to completely" +
                     "disable caching - this may have significant performance impact.")]
        public decimal? SystemRamTarget { get; set; }

        public MemoryThresholds GetMemoryThresholds(IPlatformMemory memory)
        {
            // Case order matters: zero is matched before the `<= 1` range, so 0 turns caching off
            // rather than being read as a zero fraction. A null value falls back to the defaults.
            switch (SystemRamTarget)
            {
                case null:
                    return MemoryThresholds.Default(memory);
                case 0:
                    return MemoryThresholds.None();
                // Any other value up to and including 1 counts as a fraction, so 1 means all of
                // system RAM, not one byte, and 0.5 passes 0.5.
                case <= 1:
                    return MemoryThresholds.FromFraction((double) SystemRamTarget);
                default:
                    // Values above 1 become a byte count, and the cast drops any fractional part,
                    // so 2147483648.9 passes 2147483648.
                    return MemoryThresholds.FromBytes(memory, (long) SystemRamTarget);
            }
        }
    }

    enum LargeObjectHeapCompactionMode
    {
        Default,
        Never,
        Periodic
    }
}
