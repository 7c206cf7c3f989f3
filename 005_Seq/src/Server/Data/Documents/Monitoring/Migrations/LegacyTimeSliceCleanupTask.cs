/*
 * Deletes every stored document whose key starts with the time-slice prefix, as a recurring server
 * task: it collects the matching keys in one session, logs how many it found, then removes them
 * one by one.
 */
using System;
using System.Linq;
using System.Threading;
using Draritro;
using Seq.Server.Tasks;
using Serilog;

namespace Seq.Server.Data.Documents.Monitoring.Migrations
{
    [ServerTask("Clean up legacy time slices", 60*60*1000)]
    public class LegacyTimeSliceCleanupTask : IServerTask
    {
        const string TimeSliceIdPrefix = "timeslice-";

        readonly DraritroDB _db;

        public LegacyTimeSliceCleanupTask(DraritroDB db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        public void Execute(CancellationToken cancel)
        {
            using (var session = _db.BeginSession())
            {
                // Copying the keys into an array gives a count to log before anything is removed.
                var slices = session.Enumerate<object>(TimeSliceIdPrefix).Select(slice => slice.Key).ToArray();
                // Logs only when there is something to delete, so empty runs stay silent.
                if (slices.Length != 0)
                {
                    Log.Information("Found {Count} legacy dashboard time slices to delete", slices.Length);
                }

                foreach (var sliceId in slices)
                {
                    // Stops between removals; any keys left still match the prefix, so a later run
                    // finds them again.
                    if (cancel.IsCancellationRequested)
                        return;

                    session.Remove(sliceId);
                }
            }
        }
    }
}
