/*
 * Every three hours, walks all stored time slices and deletes those whose watch no longer exists.
 * Within one run, watch ids are remembered in two sets, so each distinct id is loaded at most
 * once. Ids that are found skip all their later slices, and ids that are missing have all their
 * later slices removed without another load. The whole sweep runs in a single document session.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Tasks;
using Draritro;
using Serilog;
using Seq.Server.Data.Documents.Watches;

namespace Seq.Server.Features.Watches
{
    [ServerTask("Timeslice Garbage Collector", everyMilliseconds: 1000*60*60*3)] // 3 hours
    public class TimeSliceCollectorTask : IServerTask
    {
        readonly DraritroDB _draritro;

        public TimeSliceCollectorTask(DraritroDB draritro)
        {
            _draritro = draritro;
        }

        public void Execute(System.Threading.CancellationToken cancel)
        {
            var log = Log.ForContext<TimeSliceCollectorTask>();
            var watches = new HashSet<string>();
            var removedWatches = new HashSet<string>();
            var deleted = 0;
            log.Debug("Starting time slice garbage collection");
            using (var session = _draritro.BeginSession(false, "time slice collector"))
            {
                foreach (var slice in session.Enumerate<TimeSlice>())
                {
                    // Checked before each slice. A cancelled run throws out of the loop, so the
                    // final count is not logged.
                    cancel.ThrowIfCancellationRequested();

                    if (removedWatches.Contains(slice.Value.WatchId))
                    {
                        session.Remove(slice.Key);
                        ++deleted;
                        continue;
                    }
                    // Fast path for a watch already confirmed to exist during this run.
                    if (watches.Contains(slice.Value.WatchId)) continue;
                
                    Watch watch;
                    if (session.TryLoad(slice.Value.WatchId, out watch))
                    {
                        watches.Add(slice.Value.WatchId);
                        continue;
                    }

                    // For example, if watch X was deleted and has 50 slices, the first slice
                    // reaches this point. The other 49 take the removedWatches branch, so 50 are
                    // deleted after a single lookup.
                    log.Debug("Deleting time slices for nonexistent watch {WatchId}", slice.Value.WatchId);
                    removedWatches.Add(slice.Value.WatchId);
                    session.Remove(slice.Key);
                    ++deleted;
                }
            }

            log.Debug("Finished time slice garbage collection, {DeletedCount} slices deleted", deleted);
        }
    }
}
