/*
 * Migration that deletes app instances whose AppId matches no HostedApp key, together with the
 * document named by each one's BookmarkId. The candidates are collected into a list before any
 * Remove call, so the removals do not change the enumeration being read.
 */
using Newtonsoft.Json.Linq;
using Serilog;

namespace Seq.Server.Data.Apps.Migrations
{
    [Draritro.Migration.Migration(10, "Check for App instances without Apps")]
    class DeleteOrphanedAppInstances : Draritro.Migration.IMigration
    {
        public void Apply(Draritro.DocumentSession session)
        {
            var appIds = new HashSet<string>(session.Enumerate<HostedApp>().Select(app => app.Key));
            
            var toRemove = session.Enumerate<AppInstance>().Where(a => !appIds.Contains(a.Value.AppId)).ToList();

            foreach (var appInstance in toRemove)
            {
                Log.Information("Removing dangling app instance {AppInstanceTitle}", appInstance.Value.Title);
                session.Remove(appInstance.Value.BookmarkId);
                session.Remove(appInstance.Key);
            }
        }
    }
}
