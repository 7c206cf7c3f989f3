/*
 * Rewrites every app instance so that it refers to signals instead of a query or view, and clears
 * the old reference. Each signal id is derived from the old id with the same SignalMigration
 * mapping used when queries and views were copied into signals.
 */
using System.Linq;
using Seq.Server.Data.Documents.Signals.Migrations;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Documents.Apps.Migrations
{
    [Migration(210, "Run app instances on signals")]
    class RunAppInstancesOnSignals : IMigration
    {
        public void Apply(DraritroSession session)
        {
            foreach (var appInstance in session.Enumerate<AppInstance>().Select(ai => ai.Value))
            {
                // Any existing SignalIds list is replaced, and every instance is updated even when
                // it had neither id, ending up with an empty list.
                appInstance.SignalIds = new System.Collections.Generic.List<string>();

                if (!string.IsNullOrEmpty(appInstance.QueryId))
                {
                    // An instance with both a query and a view gets two signal ids, the query's
                    // first.
                    appInstance.SignalIds.Add(SignalMigration.MakeSignalIdFromQueryId(appInstance.QueryId));
                    appInstance.QueryId = null;
                }

                if (!string.IsNullOrEmpty(appInstance.ViewId))
                {
                    appInstance.SignalIds.Add(SignalMigration.MakeSignalIdFromViewId(appInstance.ViewId));
                    appInstance.ViewId = null;
                }

                session.Update(appInstance);
                Log.Debug("Upgraded app instance {AppInstanceId} to run over signals {SignalIds}", appInstance.Id, appInstance.SignalIds);
            }
        }
    }
}
