/*
 * Compacts older extents, visiting them from oldest to newest and stopping at the first one that
 * is not older than a cutoff extent. Each extent's own engine does the compaction. An exception is
 * logged and that extent skipped, so the loop continues, and only compactions reported as
 * successful are counted.
 */
using System;
using System.Threading;
using Flare.Events;
using Flare.Time;
using Serilog;
using static Flare.Util.CodeLocation;

namespace Flare.Storage.Extents
{
    static class ExtentCompactor
    {
        public static void Compact(ExtentMap extents, CancellationToken cancel)
        {
            var logger = Log.ForContext(typeof(ExtentCompactor));
            var endOfSafeBoundary = DateTime.UtcNow;
            var oldestToLeaveRaw = ExtentRange.InclusiveOf(endOfSafeBoundary);
            // If the current time is less than two days past the start of the extent that contains
            // it, the cutoff moves back one extent. For example, if the current extent began one
            // day ago, both it and the previous extent are left alone.
            var oldestToLeave = endOfSafeBoundary - oldestToLeaveRaw.StartUtc < TimeSpan.FromDays(2) ?
                oldestToLeaveRaw.Previous() : //still in progress as far as we care
                oldestToLeaveRaw; //cutoff was right on the edge
            logger.Information("Attempting to compact extents prior to {OldestToLeave}", oldestToLeave);
            var compactionCount = 0;
            // Default bounds mean no start or end limit, so every extent is visited, from a
            // snapshot array.
            foreach (var extent in extents.Enumerate(TraversalDirection.Forward, default(DateTimeRangeBounds)))
            {
                //breaks out at first extent outside the window (i.e. this extent)
                if (extent.Range >= oldestToLeave)
                {
                    logger.Debug("Reached limit of compaction at {Extent}", extent);
                    break;
                }
                try
                {
                    logger.Debug("Attempting to compact {Extent}", extent);
                    if (extent.StorageEngine.TryCompact(extent, cancel))
                        compactionCount++;
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "Unable to compact extent {Extent}", extent);
                }
            }
            logger.Information("Compaction complete, {CountCompacted} extents required compaction", compactionCount);
        }

    }
}
