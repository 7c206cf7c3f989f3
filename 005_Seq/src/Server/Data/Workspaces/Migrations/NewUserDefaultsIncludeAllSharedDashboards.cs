/*
 * Migration 508 puts the ids of all shared dashboards, meaning those with a null OwnerId, into the
 * current configuration's new-user defaults.
 */
using System.Linq;
using Draritro;
using Draritro.Migration;
using Seq.Server.Data.Dashboarding;
using Seq.Server.Data.Settings;

namespace Seq.Server.Data.Workspaces.Migrations
{
    [Migration(508, "New user defaults include shared dashboards")]
    internal class NewUserDefaultsIncludeAllSharedDashboards : IMigration
    {
        public void Apply(DocumentSession session)
        {
            var sharedDashboardIds = session.Enumerate<Dashboard>().Where(d => d.Value.OwnerId == null)
                .Select(d => d.Key);
            // Joins with bare commas. This is the setting CreatePersonalWorkspace later turns into
            // a list through Configuration.ToTokenList.
            var dashboardIds = string.Join(',', sharedDashboardIds);
            
            var mainConfig = session.Load<Configuration>("configuration-current");
            mainConfig.NewUserShowDashboardIds = dashboardIds;
            session.Store(mainConfig);
        }
    }
}
