/*
 * Migration that gives every user a new personal workspace built from what they could see before:
 * all shared dashboards plus their own, and the signals and queries on their watched-signal list.
 * Create assigns the workspace its id before that id is saved as the user's default-workspace
 * preference.
 */
using System;
using System.Linq;
using Seq.Data.Dashboarding;
using Seq.Data.Queries;
using Seq.Data.Signals;
using Seq.Data.Signals.Legacy;
using Seq.Data.Users;
using Seq.Metastore;
using Seq.Metastore.Documents;
using Seq.Metastore.Migration;
using Serilog;

namespace Seq.Data.Workspaces.Migrations;

[Migration(508, "User default workspace reflects earlier view")]
class UserDefaultWorkspaceReflectsEarlierView : IMigration
{
    public void Apply(DocumentSession session)
    {
        var allDashboards = session.LoadAll<Dashboard>();
        var allUsers = session.LoadAll<User>();
        // ToDictionary throws if two signal lists share a UserId.
        var allSignalLists = session.LoadAll<UserSignalList>().ToDictionary(sl => sl.UserId);
        var signalPrefix = MetastoreDocument.GetIdPrefix<Signal>();
        var queryPrefix = MetastoreDocument.GetIdPrefix<Query>();
        
        foreach (var user in allUsers)
        {
            Log.Information("Creating default workspace for {UserId}", user.Id);

            var workspace = new Workspace(Workspace.PersonalWorkspaceName)
            {
                OwnerId = user.Id,
                Description = Workspace.PersonalWorkspaceDescription,
                DashboardIds = allDashboards.Where(d => d.OwnerId == null || d.OwnerId == user.Id).Select(d => d.Id).ToList()
            };

            if (allSignalLists.TryGetValue(user.Id, out var signalList))
            {
                // Watched keys are split by id prefix, so a key with the Signal prefix goes to
                // SignalIds and one with the Query prefix goes to QueryIds; keys with other
                // prefixes are dropped.
                workspace.SignalIds = signalList.WatchedSignals.Keys.Where(s => s.StartsWith(signalPrefix, StringComparison.Ordinal)).ToList();
                workspace.QueryIds = signalList.WatchedSignals.Keys.Where(s => s.StartsWith(queryPrefix, StringComparison.Ordinal)).ToList();
            }

            workspace = session.Create(workspace);
            user.Preferences[User.DefaultWorkspacePreference] = workspace.Id;
            session.Store(user);
        }
    }
}
