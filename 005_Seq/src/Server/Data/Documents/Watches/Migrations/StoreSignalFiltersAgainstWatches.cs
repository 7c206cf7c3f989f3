/*
 * Wraps each watch's plain filter string in a SignalFilter, clears the string, and writes back
 * only watches that had one.
 */
using System.Linq;
using Seq.Server.Data.Documents.Signals;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Watches.Migrations
{
    [Migration(203, "Retain all filter information with watches")]
    public class StoreSignalFiltersAgainstWatches : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var watch in session.Enumerate<Watch>().Select(w => w.Value))
            {
                // An empty string is not null, so it is still converted; only null filters are
                // skipped.
                if (watch.Filter != null)
                {
                    watch.SignalFilter = new SignalFilter(watch.Filter);
                    watch.Filter = null;
                    session.Update(watch);
                    Log.Debug("Updated watch {WatchId} to use signal filter", watch.Id);
                }
            }
        }
    }
}
