/*
 * Rewrites every watch to refer to signals instead of a query or view, deriving the ids with the
 * shared mapping and clearing the old fields.
 */
using System.Linq;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Watches.Migrations
{
    [Migration(202, "Run watches over signals")]
    public class RunWatchesOverSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var watch in session.Enumerate<Watch>().Select(w => w.Value))
            {
                // Any earlier SignalIds are discarded, and every watch is written back, even one
                // that had neither id.
                watch.SignalIds = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrEmpty(watch.QueryId))
                {
                    // When both ids are set, the query's signal comes first: "query-2" and
                    // "view-9" give "signal-q2" then "signal-v9".
                    watch.SignalIds.Add(SignalMigration.MakeSignalIdFromQueryId(watch.QueryId));
                    watch.QueryId = null;
                }

                if (!string.IsNullOrEmpty(watch.ViewId))
                {
                    watch.SignalIds.Add(SignalMigration.MakeSignalIdFromViewId(watch.ViewId));
                    watch.ViewId = null;
                }
                    
                session.Update(watch);
                Log.Debug("Upgraded watch {WatchId} to run over signals {SignalIds}", watch.Id, watch.SignalIds);
            }
        }
    }
}
