using System;
using System.Threading;
using Seq.Storage.Events.Extents;
using Serilog;

namespace Seq.Storage.Events
{
    public class ExtentCompactor
    {
        /// <summary>
        /// Walks extents oldest first. The extents for today and the previous day are left alone. A
        /// failure is logged and does not stop the remaining extents; only successful compactions
        /// are counted.
        /// </summary>
        public static void Compact(ExtentMap extents, CancellationToken cancel)
        {
            var log = Log.ForContext<ExtentCompactor>();
            var leaveRange = ExtentRange.InclusiveOf(DateTime.UtcNow); // Today's extent is not compacted
            var oldestLeaveRange = leaveRange.Previous();   // Neither is the previous day's

            log.Information("Attempting to compact extents prior to {OldestToLeave}", oldestLeaveRange);

            int count = 0;
            foreach (var extent in extents.Enumerate(TraversalDirection.Forward, null, null))
            {
                // Forward enumeration means every later extent is also too recent, so the loop can
                // stop here.
                if (extent.Range >= oldestLeaveRange)
                {
                    log.Debug("Reached limit of compaction at {Extent}", extent);
                    break;
                }

                try
                {
                    log.Debug("Attempting to compact {Extent}", extent);
                    if (extent.TryCompact(false))
                        ++count;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to compact extent {Extent}", extent);
                }
            }

            log.Information("Compaction complete, {CountCompacted} extents successfully compacted", count);
        }
    }
}
