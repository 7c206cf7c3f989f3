/*
 * Creates one signal per stored view and stores it under the id derived from the view key. The
 * signal gets the view's title, a description naming the view key, and each requirement converted
 * to a signal filter. The views themselves stay as they are.
 */
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.V1.Views.Migrations
{
    [Migration(201, "Make views into signals")]
    class CopyViewsIntoSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var kvp in session.Enumerate<View>())
            {
                var signal = new Signal(kvp.Value.Title);
                signal.Description = "Migrated from view " + kvp.Key + ".";

                foreach (var requirement in kvp.Value.Requirements)
                {
                    var filter = SignalMigration.EventFilterToSignalFilter(requirement);
                    signal.Filters.Add(filter);
                }

                // "view-4" becomes "signal-v4", the same id other migrations derive from a view
                // id.
                signal.Id = SignalMigration.MakeSignalIdFromViewId(kvp.Key);
                session.Store(signal.Id, signal);
                Log.Debug("View {ViewId} was copied into signal {SignalId}", kvp.Key, signal.Id);
            }
        }
    }
}
