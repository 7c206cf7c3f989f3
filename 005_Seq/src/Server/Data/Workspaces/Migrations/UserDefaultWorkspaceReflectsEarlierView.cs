/*
 * Migration 508 creates a "Personal" workspace for every user, with no check for an existing one.
 * It holds unowned dashboards and the user's own dashboards. If the user has a legacy signal list,
 * its watched ids are split into signals and queries by document id prefix. The new workspace id
 * is recorded as the user's default workspace.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;
using Serilog;

namespace Seq.Server.Data.Workspaces.Migrations;

[Migration(508, "User default workspace reflects earlier view")]
class UserDefaultWorkspaceReflectsEarlierView : IMigration
{
    public void Apply(DocumentSession session)
    {
        var dashboards = session.LoadAll<Dashboarding.Dashboard>();
        var users = session.LoadAll<Users.User>();
        // Keyed by UserId; two lists with the same UserId make ToDictionary throw.
        var signalLists = session.LoadAll<Signals.Legacy.UserSignalList>().ToDictionary(sl => sl.UserId);

        var signalPrefix = Draritro.Documents.DraritroDocument.GetIdPrefix<Signals.Signal>();
        var queryPrefix = Draritro.Documents.DraritroDocument.GetIdPrefix<SqlQueries.SqlQuery>();

        foreach (var user in users)
        {
            Log.Information("Creating default workspace for {UserId}", user.Id);
            var ws = new Workspace("Personal")
            {
                OwnerId = user.Id,
                Description = "This is a personal workspace, created automatically for you.",
                DashboardIds = dashboards.Where(d => d.OwnerId == null || d.OwnerId == user.Id).Select(d => d.Id).ToList(),
            };

            if (signalLists.TryGetValue(user.Id, out var signalList))
            {
                // Keys matching neither prefix are dropped. Keys with the signal prefix become
                // SignalIds and keys with the query prefix become QueryIds.
                ws.SignalIds = signalList.WatchedSignals.Keys.Where(s => s.StartsWith(signalPrefix)).ToList();
                ws.QueryIds = signalList.WatchedSignals.Keys.Where(s => s.StartsWith(queryPrefix)).ToList();
            }

            // The workspace returned by Create is used afterwards, because its Id is what goes
            // into the user's preference.
            ws = session.Create(ws);
                
            user.Preferences[Users.User.DefaultWorkspacePreference] = ws.Id;
            session.Store(user);
        }
    }
}
